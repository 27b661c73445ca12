using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using LightPlot;
using Modbus;
using OPC;
using PLCReadLib.Controls;
using PLCReadLib.Data;
using PLCReadLib.Drivers;
using ReadItem = PLCReadLib.Data.ReadItem;

namespace StripchartV.Data
{
    /// <summary>
    /// The setup being edited and sampled: its settings, pens and plot tabs, and the readers. One
    /// instance lives as long as the program; New() resets it in place, because MainWindow hooks
    /// Setup, Pens and the connections once. Each connection list starts with the connection of
    /// that type the setup tab and browse window use, so "the first connection of a type" is the
    /// one the user set up; connections added while sampling are dropped again at the stop.
    /// </summary>
    public class clsSetup : INotifyPropertyChanged
    {
        private static readonly clsSetup instance = new clsSetup();
        public static clsSetup Setup { get { return instance; } }

        public event PropertyChangedEventHandler PropertyChanged;
        public delegate void ReadErrorHandler(string Tag, string Fault, string Details);
        /// <summary>
        /// A reader failed, or a pen gave no value for a while. It can come from driver threads.
        /// </summary>
        public event ReadErrorHandler ReadError;

        private void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private clsSetup()
        {
            // The setup tab's connections whose errors MainWindow does not take itself.
            SLC500.slc500.SLC500Logix.ErrorEvent += Driver_ErrorEvent;
            PLC5.plc5.PLC5Logix.ErrorEvent += Driver_ErrorEvent;
            ModbusTCPBrowse.modbusBrowse.tcpModbus.ModbusErrorEvent += Driver_ErrorEvent;
            New();
        }

        private void Driver_ErrorEvent(string Tag, string Fault, string Details)
        {
            ReadError?.Invoke(Tag, Fault, Details);
        }

        #region Settings

        private int _ScanRate;
        /// <summary>
        /// Milliseconds between reads.
        /// </summary>
        public int ScanRate
        {
            get { return _ScanRate; }
            set { _ScanRate = value; Notify("ScanRate"); }
        }

        private int _Buffer;
        /// <summary>
        /// Samples each pen keeps.
        /// </summary>
        public int Buffer
        {
            get { return _Buffer; }
            set { _Buffer = value; Notify("Buffer"); }
        }

        private int _PreTrigger;
        /// <summary>
        /// Seconds before the trigger that a trigger log keeps.
        /// </summary>
        public int PreTrigger
        {
            get { return _PreTrigger; }
            set { _PreTrigger = value; Notify("PreTrigger"); }
        }

        private int _PostTrigger;
        /// <summary>
        /// Seconds recorded after the trigger before the trigger log is saved.
        /// </summary>
        public int PostTrigger
        {
            get { return _PostTrigger; }
            set { _PostTrigger = value; Notify("PostTrigger"); }
        }

        private string _Note;
        public string Note
        {
            get { return _Note; }
            set { _Note = value; Notify("Note"); }
        }

        private string _UnitText;
        /// <summary>
        /// Name of the unit recorded; MainWindow shows it as the window title.
        /// </summary>
        public string UnitText
        {
            get { return _UnitText; }
            set { _UnitText = value; Notify("UnitText"); }
        }

        private SolidColorBrush _UnitBrush;
        /// <summary>
        /// Colour of the footer that shows UnitText.
        /// </summary>
        public SolidColorBrush UnitBrush
        {
            get { return _UnitBrush; }
            set { _UnitBrush = value; Notify("UnitBrush"); }
        }

        private DateTime _StartTime;
        /// <summary>
        /// Time of x = 0: every sample's x is its seconds from here.
        /// </summary>
        public DateTime StartTime
        {
            get { return _StartTime; }
            set { _StartTime = value; Notify("StartTime"); }
        }

        public DateTime TriggerTime { get; set; }

        private bool _isLive;
        public bool isLive
        {
            get { return _isLive; }
            set { _isLive = value; Notify("isLive"); }
        }

        /// <summary>
        /// Pens changed since the plot tabs' pen lists were built.
        /// </summary>
        public bool isDirty { get; set; }
        public bool isAutoScaleReqd { get; set; }

        #endregion

        #region Pens, plots and connections

        public ObservableCollection<StripPen> Pens { get; } = new ObservableCollection<StripPen>();
        public List<PlotTabItem> Plots { get; } = new List<PlotTabItem>();
        /// <summary>
        /// The pens being sampled: MainWindow sets a live query over Pens, so pens switched on
        /// while sampling are included.
        /// </summary>
        public IEnumerable<StripPen> ActivePens { get; set; } = Enumerable.Empty<StripPen>();

        public List<StripPen> ReadOPCPens { get; } = new List<StripPen>();
        public List<StripPen> ReadLogixPens { get; } = new List<StripPen>();
        public List<StripPen> ReadMicro8xxPens { get; } = new List<StripPen>();
        public List<StripPen> ReadSLC500Pens { get; } = new List<StripPen>();
        public List<StripPen> ReadPLC5Pens { get; } = new List<StripPen>();
        public List<StripPen> ReadS7Pens { get; } = new List<StripPen>();

        public List<Logix> LogixItems { get; } = new List<Logix>();
        public List<Logix> Micro8xxItems { get; } = new List<Logix>();
        public List<Logix> SLC500Items { get; } = new List<Logix>();
        public List<Logix> PLC5Items { get; } = new List<Logix>();
        public List<S7Driver> S7Items { get; } = new List<S7Driver>();
        public List<TCPModbus> ModbusTCPItems { get; } = new List<TCPModbus>();
        /// <summary>
        /// The one serial Modbus connection, the one the Modbus RTU tab connects.
        /// </summary>
        public RTUModbus ModbusRTUItem { get { return ModbusRTUBrowse.modbusBrowse.RTUModbus; } }

        /// <summary>
        /// The Modbus point read for each Modbus pen.
        /// </summary>
        private readonly Dictionary<ModbusItem, StripPen> ModbusPens = new Dictionary<ModbusItem, StripPen>();

        /// <summary>
        /// Default settings and no readers. Pens and Plots are emptied by the caller.
        /// </summary>
        public void New()
        {
            ScanRate = 1000;
            Buffer = 36000;
            PreTrigger = 30;
            PostTrigger = 60;
            Note = "";
            UnitText = "";
            UnitBrush = null;
            StartTime = DateTime.Now;
            TriggerTime = DateTime.Now;
            isDirty = true;
            isAutoScaleReqd = true;
            ActivePens = Enumerable.Empty<StripPen>();
            foreach (var list in new[] { ReadOPCPens, ReadLogixPens, ReadMicro8xxPens, ReadSLC500Pens, ReadPLC5Pens, ReadS7Pens })
                list.Clear();
            Seed(LogixItems, LogixBrowse.logixBrowse.Logix);
            Seed(Micro8xxItems, Micro8xxBrowse.micro8xxBrowse.Micro8xx);
            Seed(SLC500Items, SLC500.slc500.SLC500Logix);
            Seed(PLC5Items, PLC5.plc5.PLC5Logix);
            Seed(S7Items, S7Browse.s7Browse.S7);
            Seed(ModbusTCPItems, ModbusTCPBrowse.modbusBrowse.tcpModbus);
        }

        /// <summary>
        /// Leaves only the setup tab's connection in a list.
        /// </summary>
        private static void Seed<T>(List<T> list, T first)
        {
            list.Clear();
            list.Add(first);
        }

        #endregion

        #region Subscribe

        public bool OPCSubscribe()
        {
            ReadOPCPens.Clear();
            ReadOPCPens.AddRange(Pens.Where(t => t.Active && t.DataType == enumDataType.OPC));
            if (ReadOPCPens.Count == 0)
                return true;
            return OPCRead.opcRead.Run(ReadOPCPens.Select(t => t.Tag).ToList());
        }

        public bool LogixSubscribe()
        {
            return Subscribe(enumDataType.Logix, LogixItems, ReadLogixPens, LogixItem_ReadEvent);
        }
        public bool Micro8xxSubscribe()
        {
            return Subscribe(enumDataType.Micro8xx, Micro8xxItems, ReadMicro8xxPens, Micro8xxItem_ReadEvent);
        }
        public bool SLC500Subscribe()
        {
            return Subscribe(enumDataType.SLC500, SLC500Items, ReadSLC500Pens, SLC500Item_ReadEvent);
        }
        public bool PLC5Subscribe()
        {
            return Subscribe(enumDataType.PLC5, PLC5Items, ReadPLC5Pens, PLC5Item_ReadEvent);
        }

        /// <summary>
        /// Subscribes every active pen of a libplctag type on the connection to its controller
        /// (Logix by IP address and route path, the others by IP address), creating the connection
        /// when there is none. A tag that cannot be subscribed is reported by its connection and
        /// makes this return false.
        /// </summary>
        private bool Subscribe(enumDataType type, List<Logix> items, List<StripPen> read, ReadItem.ReadEventHandler handler)
        {
            bool ok = true;
            read.Clear();
            foreach (var pen in Pens.Where(t => t.Active && t.DataType == type))
            {
                read.Add(pen);
                var plc = items.FirstOrDefault(t => t.IPAddress == pen.IPAddress && (type != enumDataType.Logix || t.RoutePath == pen.RoutePath));
                if (plc == null)
                {
                    plc = new Logix();
                    plc.PlcType = items[0].PlcType;
                    plc.IPAddress = pen.IPAddress;
                    plc.RoutePath = type == enumDataType.Logix ? pen.RoutePath : items[0].RoutePath;
                    plc.ErrorEvent += Driver_ErrorEvent;
                    items.Add(plc);
                }
                if (type == enumDataType.Logix && pen.DataFormat == enumFormat.Unknown)
                    pen.DataFormat = GetLogixFormat(pen);
                var tag = plc.Tags.FirstOrDefault(t => t.Tag == pen.Tag);
                if (tag == null && plc.Subscribe(pen.Tag, pen.DataFormat))
                    tag = plc.Tags.FirstOrDefault(t => t.Tag == pen.Tag);
                if (tag == null)
                {
                    ok = false;
                    continue;
                }
                tag.ReadEvent -= handler;
                tag.ReadEvent += handler;
            }
            return ok;
        }

        /// <summary>
        /// Looks the tag's type up on the pen's controller through the Logix browser, whose
        /// connection is pointed there for the lookup and back afterwards, so the tab's connection
        /// keeps reading its own controller.
        /// </summary>
        public static enumFormat GetLogixFormat(StripPen pen)
        {
            var logix = LogixBrowse.logixBrowse.Logix;
            string ip = logix.IPAddress, path = logix.RoutePath;
            logix.IPAddress = pen.IPAddress;
            logix.RoutePath = pen.RoutePath;
            try
            {
                return LogixBrowse.logixBrowse.GetFormat(pen.Tag);
            }
            finally
            {
                logix.IPAddress = ip;
                logix.RoutePath = path;
            }
        }

        /// <summary>
        /// S7 connections are matched on IP address, CPU type, rack and slot. Each driver polls on
        /// its own once started and reports through DataReceived.
        /// </summary>
        public bool S7Subscribe()
        {
            bool ok = true;
            ReadS7Pens.Clear();
            foreach (var pen in Pens.Where(t => t.Active && t.DataType == enumDataType.S7))
            {
                ReadS7Pens.Add(pen);
                var s7 = S7Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress && t.CpuType == pen.CpuType && t.Rack == pen.Rack && t.Slot == pen.Slot);
                if (s7 == null)
                {
                    s7 = new S7Driver();
                    s7.IPAddress = pen.IPAddress;
                    s7.CpuType = pen.CpuType;
                    s7.Rack = pen.Rack;
                    s7.Slot = pen.Slot;
                    s7.ErrorEvent += Driver_ErrorEvent;
                    S7Items.Add(s7);
                }
                if (!s7.Tags.Any(t => t.Tag == pen.Tag))
                    ok &= s7.Subscribe(pen.Tag, pen.DataFormat);
            }
            // Every driver is heard and started, the tab's one too when no pen uses it yet, because
            // a pen switched on while sampling only subscribes its tag on the driver it finds.
            foreach (var s7 in S7Items)
            {
                s7.DataReceived -= S7_DataReceived;
                s7.DataReceived += S7_DataReceived;
                s7.Start();
            }
            return ok;
        }

        /// <summary>
        /// Adds every active Modbus TCP pen's point first and then connects each connection that
        /// has points once, so a dead server costs one connect timeout, not one per pen. A
        /// connected one is connected again: that re-arms reads a failed read pass stopped.
        /// </summary>
        public bool ModbusTCPSubscribe()
        {
            bool ok = true;
            foreach (var pen in Pens.Where(t => t.Active && t.DataType == enumDataType.ModbusTCP))
                ok &= ModbusSubscribe(pen, () =>
                {
                    var tcp = TCPConnection(pen);
                    AddModbusItem(tcp.Items, pen, tcp.ServerAddress);
                });
            foreach (var tcp in ModbusTCPItems.Where(t => t.Items.Count > 0))
                ok &= tcp.Connect();
            return ok;
        }

        public bool ModbusRTUSubscribe()
        {
            bool ok = true;
            foreach (var pen in Pens.Where(t => t.Active && t.DataType == enumDataType.ModbusRTU))
                ok &= ModbusSubscribe(pen, () => AddModbusItem(ModbusRTUItem.Items, pen, pen.ServerAddress));
            // Connected again when connected, as for TCP, to re-arm reads.
            if (ModbusRTUItem.Items.Count > 0)
                ok &= ModbusRTUItem.Connect();
            return ok;
        }

        /// <summary>
        /// Runs one pen's Modbus subscribe; a bad address is reported and gives false.
        /// </summary>
        private bool ModbusSubscribe(StripPen pen, Action subscribe)
        {
            try
            {
                subscribe();
                return true;
            }
            catch (Exception ex)
            {
                ReadError?.Invoke(pen.Tag, "Modbus Subscribe", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The Modbus TCP connection to the pen's IP address; a new one is made when there is none.
        /// </summary>
        private TCPModbus TCPConnection(StripPen pen)
        {
            var tcp = ModbusTCPItems.FirstOrDefault(t => t.ModbusIPAddress == pen.IPAddress);
            if (tcp == null)
            {
                tcp = new TCPModbus();
                tcp.ModbusIPAddress = pen.IPAddress;
                tcp.ModbusErrorEvent += Driver_ErrorEvent;
                ModbusTCPItems.Add(tcp);
            }
            return tcp;
        }

        /// <summary>
        /// Reads the pen, while sampling, through the Modbus TCP connection to its IP address,
        /// connecting it when needed. The pen's tag is the point's address.
        /// </summary>
        public void ModbusTCPSubscribe(StripPen pen)
        {
            var tcp = TCPConnection(pen);
            if (!tcp.Connected)
                tcp.Connect();
            AddModbusItem(tcp.Items, pen, tcp.ServerAddress);
        }

        /// <summary>
        /// Reads the pen, while sampling, through the serial connection at the pen's server address.
        /// </summary>
        public void ModbusRTUSubscribe(StripPen pen)
        {
            if (!ModbusRTUItem.Connected)
                ModbusRTUItem.Connect();
            AddModbusItem(ModbusRTUItem.Items, pen, pen.ServerAddress);
        }

        /// <summary>
        /// Reads the pen through a new point in items, in place of the point it had. A tag that is
        /// no address throws before the old point is dropped.
        /// </summary>
        private void AddModbusItem(ObservableCollection<ModbusItem> items, StripPen pen, int server)
        {
            var item = new ModbusItem
            {
                Address = int.Parse(pen.Tag),
                ModbusType = pen.ModType,
                ModFormat = pen.ModFormat,
                ModSwap = pen.ModSwap,
                ServerAddress = server
            };
            RemoveModbusItem(pen);
            item.PropertyChanged += ModbusItem_PropertyChanged;
            pen.PropertyChanged += ModbusPen_PropertyChanged;
            ModbusPens[item] = pen;
            // Adding rebuilds the connection's read batches.
            items.Add(item);
        }

        /// <summary>
        /// A Modbus pen retagged while it is read moves to the new address on the same connection.
        /// The point holds a copy of the address, so MainWindow's SetReadBatchs alone would keep
        /// reading the old one.
        /// </summary>
        private void ModbusPen_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var pen = (StripPen)sender;
            var item = ModbusPens.FirstOrDefault(t => t.Value == pen).Key;
            if (e.PropertyName != "Tag" || item == null)
                return;
            var tcp = ModbusTCPItems.FirstOrDefault(t => t.Items.Contains(item));
            ModbusSubscribe(pen, () => AddModbusItem(tcp?.Items ?? ModbusRTUItem.Items, pen, tcp?.ServerAddress ?? pen.ServerAddress));
        }

        #endregion

        #region Unsubscribe

        public void LogixUnsubscribe()
        {
            Unsubscribe(LogixItems, ReadLogixPens, LogixItem_ReadEvent);
        }
        public void Micro8xxUnsubscribe()
        {
            Unsubscribe(Micro8xxItems, ReadMicro8xxPens, Micro8xxItem_ReadEvent);
        }
        public void SLC500Unsubscribe()
        {
            Unsubscribe(SLC500Items, ReadSLC500Pens, SLC500Item_ReadEvent);
        }
        public void PLC5Unsubscribe()
        {
            Unsubscribe(PLC5Items, ReadPLC5Pens, PLC5Item_ReadEvent);
        }

        private void Unsubscribe(List<Logix> items, List<StripPen> read, ReadItem.ReadEventHandler handler)
        {
            foreach (var plc in items)
            {
                foreach (var tag in plc.Tags)
                    tag.ReadEvent -= handler;
                plc.Unsubscribe();
            }
            foreach (var plc in items.Skip(1))
                plc.ErrorEvent -= Driver_ErrorEvent;
            Seed(items, items[0]);
            read.Clear();
        }

        public void S7Unsubscribe()
        {
            foreach (var s7 in S7Items)
            {
                s7.DataReceived -= S7_DataReceived;
                // Polling ends with the last tag.
                while (s7.Tags.Count > 0)
                    s7.Unsubscribe(s7.Tags[0]);
            }
            foreach (var s7 in S7Items.Skip(1))
                s7.ErrorEvent -= Driver_ErrorEvent;
            Seed(S7Items, S7Items[0]);
            ReadS7Pens.Clear();
        }

        public void ModbusTCPUnsubscribe()
        {
            foreach (var item in ModbusPens.Keys.Where(t => !ModbusRTUItem.Items.Contains(t)).ToList())
                RemoveModbusItem(ModbusPens[item]);
            foreach (var tcp in ModbusTCPItems.Skip(1))
            {
                tcp.ModbusErrorEvent -= Driver_ErrorEvent;
                if (tcp.Connected)
                    tcp.Disconnect();
            }
            Seed(ModbusTCPItems, ModbusTCPItems[0]);
        }

        public void ModbusRTUUnsubscribe()
        {
            foreach (var item in ModbusRTUItem.Items.Where(t => ModbusPens.ContainsKey(t)).ToList())
                RemoveModbusItem(ModbusPens[item]);
        }

        public void ModbusTCPUnsubscribe(StripPen pen)
        {
            RemoveModbusItem(pen);
        }

        public void ModbusRTUUnsubscribe(StripPen pen)
        {
            RemoveModbusItem(pen);
        }

        /// <summary>
        /// Stops reading the pen's Modbus point, on whichever connection holds it.
        /// </summary>
        private void RemoveModbusItem(StripPen pen)
        {
            var item = ModbusPens.FirstOrDefault(t => t.Value == pen).Key;
            if (item == null)
                return;
            item.PropertyChanged -= ModbusItem_PropertyChanged;
            pen.PropertyChanged -= ModbusPen_PropertyChanged;
            ModbusPens.Remove(item);
            ModbusRTUItem.Items.Remove(item);
            foreach (var tcp in ModbusTCPItems)
                tcp.Items.Remove(item);
        }

        #endregion

        #region Read

        /// <summary>
        /// One scan, on the UI thread: takes the OPC values the server sent and starts a read on
        /// every libplctag and Modbus connection that has points. Their values come back through
        /// the read handlers. S7 drivers poll on their own.
        /// </summary>
        public void Read()
        {
            foreach (var pen in ReadOPCPens.ToArray())
            {
                // Only good quality (the top two quality bits set) counts as a value.
                if (OPCRead.opcRead.Items.TryGetValue(pen.Tag, out OPCValue value) && (value.Quality & 0xC0) == 0xC0)
                    pen.NewValue(value.Value);
            }
            foreach (var plc in LogixItems.Concat(Micro8xxItems).Concat(SLC500Items).Concat(PLC5Items))
            {
                if (plc.Tags.Count > 0)
                    plc.ReadWriteAsync();
            }
            foreach (var tcp in ModbusTCPItems)
            {
                if (tcp.Items.Count > 0 && tcp.Connected)
                    tcp.Read();
            }
            if (ModbusRTUItem.Items.Count > 0 && ModbusRTUItem.Connected)
                ModbusRTUItem.Read();
        }

        private DateTime LastCheck, ResumeTime;

        /// <summary>
        /// Marks an active pen ReadFail once its source has given no value for ten scans (at least
        /// five seconds) and reports it; a pen that has values again (or its first) becomes Active.
        /// </summary>
        public void CheckResponse()
        {
            if (!isLive)
                return;
            double limit = Math.Max(10.0 * ScanRate, 5000.0);
            // No check for longer than the limit means sampling was paused (no scans): silence
            // counts from the resume, as the first reads after it are still on their way.
            if ((DateTime.Now - LastCheck).TotalMilliseconds > limit)
                ResumeTime = DateTime.Now;
            LastCheck = DateTime.Now;
            foreach (var pen in ActivePens.ToList())
            {
                // Silence is counted from the start or resume, or from the switch-on of a pen
                // switched on while sampling, or from its last value.
                var last = new[] { pen.LastRead, pen.ActiveTime, StartTime, ResumeTime }.Max();
                if ((DateTime.Now - last).TotalMilliseconds > limit)
                {
                    if (pen.ReadState != PlotPen.enumReadState.ReadFail)
                    {
                        pen.ReadState = PlotPen.enumReadState.ReadFail;
                        ReadError?.Invoke(pen.Tag, "No Response", $"No value for {limit / 1000.0:0.#} s");
                    }
                }
                else if (pen.LastRead > StartTime && pen.ReadState != PlotPen.enumReadState.Active)
                    pen.ReadState = PlotPen.enumReadState.Active;
            }
        }

        public void LogixItem_ReadEvent(ReadItem item)
        {
            Deliver(LogixItems, ReadLogixPens, item, true);
        }
        public void Micro8xxItem_ReadEvent(ReadItem item)
        {
            Deliver(Micro8xxItems, ReadMicro8xxPens, item, false);
        }
        public void SLC500Item_ReadEvent(ReadItem item)
        {
            Deliver(SLC500Items, ReadSLC500Pens, item, false);
        }
        public void PLC5Item_ReadEvent(ReadItem item)
        {
            Deliver(PLC5Items, ReadPLC5Pens, item, false);
        }

        /// <summary>
        /// Hands a read value to the pens with that tag on the item's controller. It runs on a
        /// driver thread, so it works on copies of the lists.
        /// </summary>
        private static void Deliver(List<Logix> items, List<StripPen> read, ReadItem item, bool route)
        {
            var plc = items.ToArray().FirstOrDefault(t => t.Tags.Contains(item));
            if (plc == null)
                return;
            foreach (var pen in read.ToArray())
            {
                if (pen.Tag == item.Tag && pen.IPAddress == plc.IPAddress && (!route || pen.RoutePath == plc.RoutePath))
                    pen.NewValue(item.Value);
            }
        }

        /// <summary>
        /// Values from an S7 driver, for the pens with those tags on that driver's controller.
        /// </summary>
        public void S7_DataReceived(S7Driver sender, S7Item item)
        {
            foreach (var pen in ReadS7Pens.ToArray())
            {
                if (pen.Tag == item.Tag && pen.IPAddress == sender.IPAddress && pen.CpuType == sender.CpuType && pen.Rack == sender.Rack && pen.Slot == sender.Slot)
                    pen.NewValue(item.Value);
            }
        }

        /// <summary>
        /// A Modbus point's new value; ModbusItem raises it on the UI thread.
        /// </summary>
        private void ModbusItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Data" && ModbusPens.TryGetValue((ModbusItem)sender, out StripPen pen))
                pen.NewValue(((ModbusItem)sender).Data);
        }

        #endregion
    }
}
