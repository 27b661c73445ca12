using System;
using System.Text.RegularExpressions;
using System.Windows;
using LightPlot;
using Modbus;
using PLCReadLib.Data;

namespace StripchartV.Data
{
    /// <summary>
    /// A pen of the strip chart: the chart side comes from PlotPen, and this adds where the pen
    /// reads from (source, tag and connection settings) and its trigger. Active, DataType, Tag,
    /// DataFormat and isTriggered are raised only when they change, because MainWindow subscribes
    /// and unsubscribes on them.
    /// </summary>
    public class StripPen : PlotPen
    {
        /// <summary>
        /// How the pen's value trips the trigger. None means the pen takes no part in triggering.
        /// </summary>
        public enum enumTrigger { None, Above, Below }

        /// <summary>
        /// A new pen takes the favourite colour of the place it gets at the end of Pens, so it
        /// shows on the plot; Open and Paste then set the saved colour.
        /// </summary>
        public StripPen()
        {
            Color = WPFTools.Tools.ColorTools.FavColorDB(clsSetup.Setup.Pens.Count);
        }

        private bool _Active;
        public bool Active
        {
            get { return _Active; }
            set { if (_Active != value) { _Active = value; if (value) ActiveTime = DateTime.Now; NotifyPropertyChanged("Active"); } }
        }

        /// <summary>
        /// When the pen was last switched on; clsSetup.CheckResponse counts no silence before it.
        /// </summary>
        public DateTime ActiveTime = DateTime.MinValue;

        private enumDataType _DataType;
        /// <summary>
        /// A pen of the setup that changes type while sampling is switched off first, so that the
        /// reader of the type it had drops it: the DataType notice comes with the new type only.
        /// </summary>
        public enumDataType DataType
        {
            get { return _DataType; }
            set { if (_DataType != value) { if (clsSetup.Setup.isLive && clsSetup.Setup.Pens.Contains(this)) Active = false; _DataType = value; NotifyPropertyChanged("DataType"); } }
        }

        private string _Tag = "";
        public string Tag
        {
            get { return _Tag; }
            set { if (_Tag != value) { _Tag = value; NotifyPropertyChanged("Tag"); } }
        }

        /// <summary>
        /// Sets the tag from a browser and names the pen after it: the part after the last '.' or
        /// ':', with an OPC "[Topic]" prefix dropped; e.g. "::[Topic]Program:Main.Level" gives "Level".
        /// </summary>
        public void SetTag(string tag)
        {
            string name = Regex.Replace(tag, @"^:*\[[^\]]*\]", "");
            Label = name.Substring(name.LastIndexOfAny(new[] { '.', ':' }) + 1);
            Tag = tag;
        }

        private string _IPAddress = "";
        public string IPAddress
        {
            get { return _IPAddress; }
            set { _IPAddress = value; NotifyPropertyChanged("IPAddress"); }
        }

        private string _RoutePath = "1,0";
        public string RoutePath
        {
            get { return _RoutePath; }
            set { _RoutePath = value; NotifyPropertyChanged("RoutePath"); }
        }

        private enumFormat _DataFormat;
        public enumFormat DataFormat
        {
            get { return _DataFormat; }
            set { if (_DataFormat != value) { _DataFormat = value; NotifyPropertyChanged("DataFormat"); } }
        }

        private S7.Net.CpuType _CpuType = S7.Net.CpuType.S71500;
        public S7.Net.CpuType CpuType
        {
            get { return _CpuType; }
            set { _CpuType = value; NotifyPropertyChanged("CpuType"); }
        }

        private short _Rack;
        public short Rack
        {
            get { return _Rack; }
            set { _Rack = value; NotifyPropertyChanged("Rack"); }
        }

        private short _Slot = 1;
        public short Slot
        {
            get { return _Slot; }
            set { _Slot = value; NotifyPropertyChanged("Slot"); }
        }

        private enumModbusType _ModType = enumModbusType.HoldingRegister;
        public enumModbusType ModType
        {
            get { return _ModType; }
            set { _ModType = value; NotifyPropertyChanged("ModType"); }
        }

        private enumModFormat _ModFormat;
        public enumModFormat ModFormat
        {
            get { return _ModFormat; }
            set { _ModFormat = value; NotifyPropertyChanged("ModFormat"); }
        }

        private enumModSwap _ModSwap = enumModSwap.ByteWord;
        public enumModSwap ModSwap
        {
            get { return _ModSwap; }
            set { _ModSwap = value; NotifyPropertyChanged("ModSwap"); }
        }

        private int _ServerAddress = 1;
        /// <summary>
        /// Modbus RTU unit id.
        /// </summary>
        public int ServerAddress
        {
            get { return _ServerAddress; }
            set { _ServerAddress = value; NotifyPropertyChanged("ServerAddress"); }
        }

        private string _Group = "";
        /// <summary>
        /// The grid groups the pens by this name; browsers copy it to pens added after a pen.
        /// </summary>
        public string Group
        {
            get { return _Group; }
            set { _Group = value; NotifyPropertyChanged("Group"); }
        }

        private enumTrigger _Trigger;
        public enumTrigger Trigger
        {
            get { return _Trigger; }
            set { _Trigger = value; NotifyPropertyChanged("Trigger"); }
        }

        private double _TriggerValue;
        public double TriggerValue
        {
            get { return _TriggerValue; }
            set { _TriggerValue = value; NotifyPropertyChanged("TriggerValue"); }
        }

        private bool _isTriggered;
        /// <summary>
        /// Whether the last value met the trigger. It is set on the UI thread, where MainWindow's
        /// trigger check runs.
        /// </summary>
        public bool isTriggered
        {
            get { return _isTriggered; }
            private set { if (_isTriggered != value) { _isTriggered = value; NotifyPropertyChanged("isTriggered"); } }
        }

        /// <summary>
        /// When the source last gave this pen a value; clsSetup.CheckResponse compares it with the
        /// scan time.
        /// </summary>
        public DateTime LastRead = DateTime.MinValue;

        /// <summary>
        /// Takes one sample from the reader, on whatever thread the driver raised it. The chart
        /// picks it up in the next SetValues; the trigger is evaluated on the UI thread.
        /// </summary>
        public void NewValue(double value)
        {
            LastRead = DateTime.Now;
            Value = value;
            if (Trigger != enumTrigger.None)
            {
                bool hit = Trigger == enumTrigger.Above ? value > TriggerValue : value < TriggerValue;
                if (hit != _isTriggered)
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => isTriggered = hit));
            }
        }
    }
}
