/*
 * Keeps the pen grid and the live readers in step with each pen's settings. ShowPenColumns shows
 * only the grid columns that the current pens' data types need, and is run again whenever a pen's
 * DataType changes. Pen_PropertyChanged dispatches on the changed property name. When a pen is
 * switched on or off while live, it is added to or removed from its type's read list in
 * clsSetup.Setup, and its tag is subscribed or unsubscribed on the matching connection; for the
 * PLC types that connection is created on first use. Tag changes and S7 format changes are pushed
 * to the running readers, and any exception is handed to ReadError.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using static OPC.OPCRead;
using PLCReadLib.Drivers;
using PLCReadLib.Data;
using static LightPlot.PlotPen;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Threading;
using StripchartV.Controls;
using StripchartV.Data;
using Modbus;
using System.Data.OleDb;
using Arction.Wpf.Charting.Titles;
using S7.Net;
using LightPlot;
using System.Data;

namespace StripchartV
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {


        #region Pen Properties and Methods


        /// <summary>
        /// Shows the grid columns that the pens' types use: on a pen's DataType change and for a
        /// new or opened setup.
        /// </summary>
        void ShowPenColumns()
        {
            //check pens for IP or Port display
            if (clsSetup.Setup.Pens.Count(t => t.DataType != enumDataType.OPC && t.DataType != enumDataType.ModbusRTU) == 0)
                dgPenSetup.colIPAddress.Visibility = Visibility.Collapsed;
            else
                dgPenSetup.colIPAddress.Visibility = Visibility.Visible;

            // With no pens at all, every count here is zero, so each optional column, the IP
            // address one included, is collapsed. Route path is shown only for Logix pens, whose
            // connections are matched on it as well as on IP address.
            if (clsSetup.Setup.Pens.Count(t => t.DataType == enumDataType.Logix) == 0)
                dgPenSetup.colRoutePath.Visibility = Visibility.Collapsed;
            else
                dgPenSetup.colRoutePath.Visibility = Visibility.Visible;

            // The S7 columns are shown or hidden as a group; CPU type, rack and slot also take
            // part in the S7 connection lookup in Pen_PropertyChanged.
            if (clsSetup.Setup.Pens.Count(t => t.DataType == enumDataType.S7) == 0)
            {
                dgPenSetup.colCpuType.Visibility = Visibility.Collapsed;
                dgPenSetup.colRack.Visibility = Visibility.Collapsed;
                dgPenSetup.colSlot.Visibility = Visibility.Collapsed;
                // The format column collapsed here can be turned back on by the SLC500/PLC5 check
                // below, so that check has to stay after this block.
                dgPenSetup.colDataFormat.Visibility = Visibility.Collapsed;
            }
            else
            {
                dgPenSetup.colCpuType.Visibility = Visibility.Visible;
                dgPenSetup.colRack.Visibility = Visibility.Visible;
                dgPenSetup.colSlot.Visibility = Visibility.Visible;
                dgPenSetup.colDataFormat.Visibility = Visibility.Visible;
            }
            // SLC500 and PLC5 pens have no browser, so their format is set in the grid too.
            if (clsSetup.Setup.Pens.Any(t => t.DataType == enumDataType.SLC500 || t.DataType == enumDataType.PLC5))
                dgPenSetup.colDataFormat.Visibility = Visibility.Visible;

            // Covers both Modbus variants; counting the filtered list gives the same test as the
            // Count(predicate) checks above.
            if (clsSetup.Setup.Pens.Where(t => t.DataType == enumDataType.ModbusTCP || t.DataType == enumDataType.ModbusRTU).ToList().Count() == 0)
            {
                dgPenSetup.colModType.Visibility = Visibility.Collapsed;
                dgPenSetup.colModFormat.Visibility = Visibility.Collapsed;
                dgPenSetup.colModSwap.Visibility = Visibility.Collapsed;
            }
            else
            {
                dgPenSetup.colModType.Visibility = Visibility.Visible;
                dgPenSetup.colModFormat.Visibility = Visibility.Visible;
                dgPenSetup.colModSwap.Visibility = Visibility.Visible;
            }

            // Only ModbusRTU pens need a server address, and they are also the one Modbus type
            // left out of the IP address test above.
            if (clsSetup.Setup.Pens.Count(t => t.DataType == enumDataType.ModbusRTU) == 0)
            {
                dgPenSetup.colServerAddress.Visibility = Visibility.Collapsed;
            }
            else
            {
                dgPenSetup.colServerAddress.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Handles PropertyChanged from each pen. The branches form an else-if chain, so one event
        /// runs at most one of them, and most act only while clsSetup.Setup.isLive. Offline, an
        /// edit only changes the pen itself, plus the dirty flag for Active and the visible columns
        /// for DataType.
        /// </summary>
        void Pen_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Declared outside the try so the catch can pass it to ReadError. It is still null if
            // the failure comes before it is assigned, or in the DataType branch, which uses its
            // own variable.
            StripPen pen = null;
            try
            {
                if (e.PropertyName == "Active")
                {
                    // Toggling Active counts as an unsaved change whether or not the chart is
                    // live.
                    clsSetup.Setup.isDirty = true;
                    // If sender is not a StripPen, pen is null and the next line throws; the catch
                    // then reports it through ReadError.
                    pen = sender as StripPen;

                    // Turning a pen off always marks it inactive; only a live setup also has a
                    // reader to detach it from.
                    if (!pen.Active)
                    {
                        pen.ReadState = PlotPen.enumReadState.Inactive;
                        if (clsSetup.Setup.isLive)
                        {
                            if (pen.DataType == enumDataType.OPC)
                            {
                                // Each type keeps its own read list. The pen is taken off that
                                // list first, then the connection is told to drop its tag.
                                clsSetup.Setup.ReadOPCPens.Remove(pen);
                                opcRead.RemoveItems(new List<string> { pen.Tag });
                            }
                            else if (pen.DataType == enumDataType.Logix)
                            {
                                clsSetup.Setup.ReadLogixPens.Remove(pen);
                                // Logix connections are matched on both IP address and route path.
                                // The other libplctag types below match on IP address only, S7 on
                                // all its connection settings.
                                var logix = clsSetup.Setup.LogixItems.FirstOrDefault(t => t.IPAddress == pen.IPAddress && t.RoutePath == pen.RoutePath);
                                if (logix != null)
                                    logix.Unsubscribe(pen.Tag);
                            }
                            else if (pen.DataType == enumDataType.Micro8xx)
                            {
                                clsSetup.Setup.ReadMicro8xxPens.Remove(pen);
                                // The connection stays in Micro8xxItems even after its last tag
                                // goes, so a later activation at the same IP address finds and
                                // reuses it.
                                var micro8xx = clsSetup.Setup.Micro8xxItems.FirstOrDefault(t => t.IPAddress == pen.IPAddress);
                                if (micro8xx != null)
                                {
                                    // If no subscribed tag has this name, FirstOrDefault hands
                                    // null to Unsubscribe.
                                    micro8xx.Unsubscribe(micro8xx.Tags.FirstOrDefault(t => t.Tag == pen.Tag));
                                }
                            }
                            else if (pen.DataType == enumDataType.SLC500)
                            {
                                // Same pattern as Micro8xx: the IP address alone picks the
                                // connection out of SLC500Items.
                                clsSetup.Setup.ReadSLC500Pens.Remove(pen);
                                var slc500 = clsSetup.Setup.SLC500Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress);
                                if (slc500 != null)
                                {
                                    slc500.Unsubscribe(slc500.Tags.FirstOrDefault(t => t.Tag == pen.Tag));
                                }
                            }
                            else if (pen.DataType == enumDataType.PLC5)
                            {
                                clsSetup.Setup.ReadPLC5Pens.Remove(pen);
                                var plc5 = clsSetup.Setup.PLC5Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress);
                                if (plc5 != null)
                                {
                                    plc5.Unsubscribe(plc5.Tags.FirstOrDefault(t => t.Tag == pen.Tag));
                                }
                            }
                            else if (pen.DataType == enumDataType.S7)
                            {
                                clsSetup.Setup.ReadS7Pens.Remove(pen);
                                // An S7 connection matches only when IP address, CPU type, rack
                                // and slot all equal the pen's. Two pens at one IP address with
                                // rack 0 and rack 1 are therefore on separate drivers.
                                var S7 = clsSetup.Setup.S7Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress && t.CpuType == pen.CpuType && t.Rack == pen.Rack && t.Slot == pen.Slot);
                                if (S7 != null)
                                {
                                    S7.Unsubscribe(S7.Tags.FirstOrDefault(t => t.Tag == pen.Tag));
                                }
                            }
                            else if (pen.DataType == enumDataType.ModbusTCP)
                            {
                                // Modbus pens get no list or connection handling here;
                                // clsSetup.Setup does it all in one call.
                                clsSetup.Setup.ModbusTCPUnsubscribe(pen);
                            }
                            else if (pen.DataType == enumDataType.ModbusRTU)
                            {
                                clsSetup.Setup.ModbusRTUUnsubscribe(pen);
                            }
                        }
                    }
                    else
                    {
                        // Switching a pen on while not live only marks the setup dirty and leaves
                        // its ReadState as it was. ReadState becomes Active only when a reader is
                        // actually attached here.
                        if (clsSetup.Setup.isLive)
                        {
                            pen.ReadState = PlotPen.enumReadState.Active;
                            // Old samples are cleared so that the trace starts again from this
                            // activation.
                            pen.ClearData();
                            if (pen.DataType == enumDataType.OPC)
                            {
                                clsSetup.Setup.ReadOPCPens.Add(pen);
                                // The OPC reader is started when this pen makes the list one long,
                                // that is, when it is the only OPC pen being read. Run then gets a
                                // list that holds only this pen's tag, and AddItems follows in
                                // either case.
                                if (clsSetup.Setup.ReadOPCPens.Count == 1)
                                    opcRead.Run(clsSetup.Setup.ReadOPCPens.Select(t => t.Tag).ToList());
                                opcRead.AddItems(new List<string> { pen.Tag });
                            }
                            else if (pen.DataType == enumDataType.Logix)
                            {
                                clsSetup.Setup.ReadLogixPens.Add(pen);
                                var logix = clsSetup.Setup.LogixItems.FirstOrDefault(t => t.IPAddress == pen.IPAddress && t.RoutePath == pen.RoutePath);
                                if (logix == null)
                                {
                                    // A controller not seen before gets a new connection keyed by
                                    // this pen's IP address and route path. Later pens with the
                                    // same pair share it.
                                    logix = new Logix();
                                    logix.IPAddress = pen.IPAddress;
                                    logix.RoutePath = pen.RoutePath;
                                    clsSetup.Setup.LogixItems.Add(logix);
                                }
                                // Only Logix pens resolve an unknown format. The browse control's
                                // shared Logix target is pointed at this pen's controller while
                                // GetFormat runs, and back afterwards, since it is also the tab's
                                // reading connection. The other controller types subscribe with
                                // whatever format the pen already has.
                                if (pen.DataFormat == enumFormat.Unknown)
                                {
                                    pen.DataFormat = clsSetup.GetLogixFormat(pen);
                                }
                                // Subscribes with the format resolved above, and the pen keeps
                                // that format for later resubscriptions.
                                logix.Subscribe(pen.Tag, pen.DataFormat);
                                // The read event is attached to the tag object the connection now
                                // holds under this name; if Subscribe left no such tag, no handler
                                // is attached.
                                var tag = logix.Tags.FirstOrDefault(t => t.Tag == pen.Tag);
                                if (tag != null)
                                {
                                    tag.ReadEvent += clsSetup.Setup.LogixItem_ReadEvent;
                                }
                            }
                            else if (pen.DataType == enumDataType.Micro8xx)
                            {
                                clsSetup.Setup.ReadMicro8xxPens.Add(pen);
                                var micro8xx = clsSetup.Setup.Micro8xxItems.FirstOrDefault(t => t.IPAddress == pen.IPAddress);
                                if (micro8xx == null)
                                {
                                    micro8xx = new Logix();
                                    // Micro800, SLC 500 and PLC-5 controllers reuse the Logix
                                    // class with a different PlcType. Each type has its own list,
                                    // so a match on IP address never crosses types.
                                    micro8xx.PlcType = libplctag.PlcType.Micro800;
                                    micro8xx.IPAddress = pen.IPAddress;
                                    // No route path is given for Micro800, and its connection is
                                    // found by IP address alone.
                                    micro8xx.RoutePath = null;
                                    clsSetup.Setup.Micro8xxItems.Add(micro8xx);
                                }
                                micro8xx.Subscribe(pen.Tag, pen.DataFormat);

                                var tag = micro8xx.Tags.FirstOrDefault(t => t.Tag == pen.Tag);
                                if (tag != null)
                                {
                                    tag.ReadEvent += clsSetup.Setup.Micro8xxItem_ReadEvent;
                                }
                            }
                            else if (pen.DataType == enumDataType.SLC500)
                            {
                                clsSetup.Setup.ReadSLC500Pens.Add(pen);
                                var slc500 = clsSetup.Setup.SLC500Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress);
                                if (slc500 == null)
                                {
                                    slc500 = new Logix();
                                    slc500.PlcType = libplctag.PlcType.Slc500;
                                    slc500.IPAddress = pen.IPAddress;
                                    clsSetup.Setup.SLC500Items.Add(slc500);
                                }
                                slc500.Subscribe(pen.Tag, pen.DataFormat);

                                var tag = slc500.Tags.FirstOrDefault(t => t.Tag == pen.Tag);
                                if (tag != null)
                                {
                                    tag.ReadEvent += clsSetup.Setup.SLC500Item_ReadEvent;
                                }
                            }
                            else if (pen.DataType == enumDataType.PLC5)
                            {
                                clsSetup.Setup.ReadPLC5Pens.Add(pen);
                                var plc5 = clsSetup.Setup.PLC5Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress);
                                if (plc5 == null)
                                {
                                    plc5 = new Logix();
                                    plc5.PlcType = libplctag.PlcType.Plc5;
                                    plc5.IPAddress = pen.IPAddress;
                                    clsSetup.Setup.PLC5Items.Add(plc5);
                                }
                                plc5.Subscribe(pen.Tag, pen.DataFormat);

                                var tag = plc5.Tags.FirstOrDefault(t => t.Tag == pen.Tag);
                                if (tag != null)
                                {
                                    tag.ReadEvent += clsSetup.Setup.PLC5Item_ReadEvent;
                                }
                            }
                            else if (pen.DataType == enumDataType.S7)
                            {
                                // The pen joins ReadS7Pens before any driver work, so later Tag
                                // changes find it when building this driver's tag list.
                                clsSetup.Setup.ReadS7Pens.Add(pen);
                                var s7 = clsSetup.Setup.S7Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress && t.CpuType == pen.CpuType && t.Rack == pen.Rack && t.Slot == pen.Slot);
                                if (s7 == null)
                                {
                                    // A new driver is set up, listed and given its DataReceived
                                    // handler before Start. Its first tag is subscribed before
                                    // Start runs.
                                    s7 = new S7Driver();
                                    s7.IPAddress = pen.IPAddress;
                                    s7.CpuType = pen.CpuType;
                                    s7.Rack = pen.Rack;
                                    s7.Slot = pen.Slot;

                                    clsSetup.Setup.S7Items.Add(s7);

                                    s7.DataReceived += clsSetup.Setup.S7_DataReceived;
                                    s7.Subscribe(pen.Tag, pen.DataFormat);
                                    s7.Start();
                                }
                                else
                                {
                                    // An existing driver only gets the extra tag. S7 values come
                                    // through the driver-wide DataReceived handler attached when a
                                    // driver is created here, not through a per-tag ReadEvent.
                                    s7.Subscribe(pen.Tag, pen.DataFormat);
                                }
                            }
                            else if (pen.DataType == enumDataType.ModbusTCP)
                            {
                                // As with turning off, Modbus TCP and RTU subscription is done
                                // entirely by clsSetup.Setup.
                                clsSetup.Setup.ModbusTCPSubscribe(pen);
                            }
                            else if (pen.DataType == enumDataType.ModbusRTU)
                            {
                                clsSetup.Setup.ModbusRTUSubscribe(pen);
                            }
                        }
                    }
                }
                else if (clsSetup.Setup.isLive && !Triggered && e.PropertyName == "isTriggered")
                {
                    // Triggering is checked only while live and not yet triggered; once Triggered
                    // is set, further isTriggered changes are ignored here.
                    TriggerCheck();
                }
                else if (e.PropertyName == "DataType")
                {
                    // This is a direct cast: a sender of another type throws InvalidCastException
                    // and goes to the catch, so the null test below only catches a null sender.
                    StripPen pen1 = (StripPen)sender;
                    if (pen1 == null) return;
                    // A pen that changes type while live is switched off and has to be enabled
                    // again. StripPen switches it off before the change, while it still has the
                    // type it is read as, so that type's reader drops it; here it is already off.
                    if (clsSetup.Setup.isLive)
                        pen1.Active = false;
                    // Set even when not live, so an offline type change also leaves the pen shown
                    // as inactive.
                    pen1.ReadState = PlotPen.enumReadState.Inactive;
                    if (pen1.DataType == enumDataType.Logix)
                    {
                        // A pen of the new type takes the IP address of the first connection of
                        // that type: the setup tab's one, which each list always starts with.
                        pen1.IPAddress = clsSetup.Setup.LogixItems[0].IPAddress;
                    }
                    // Indexing [0] needs a non-empty list; if a list were empty, the exception
                    // would be reported through ReadError with a null pen.
                    if (pen1.DataType == enumDataType.Micro8xx)
                    {
                        pen1.IPAddress = clsSetup.Setup.Micro8xxItems[0].IPAddress;
                    }
                    if (pen1.DataType == enumDataType.SLC500)
                    {
                        pen1.IPAddress = clsSetup.Setup.SLC500Items[0].IPAddress;
                    }
                    if (pen1.DataType == enumDataType.PLC5)
                    {
                        pen1.IPAddress = clsSetup.Setup.PLC5Items[0].IPAddress;
                    }
                    // For S7 only the IP address is copied; the pen keeps its own CPU type, rack
                    // and slot, so it may still resolve to a different driver.
                    if (pen1.DataType == enumDataType.S7)
                    {
                        pen1.IPAddress = clsSetup.Setup.S7Items[0].IPAddress;
                    }

                    // OPC and Modbus pens keep their previous IP address. The columns are
                    // refreshed last, once the new type and address are in place.
                    ShowPenColumns();
                }
                else if (clsSetup.Setup.isLive && e.PropertyName == "Tag")
                {
                    // Retagging only touches pens that are live and active. The old tag is not
                    // available here, so each reader gets the whole current tag list of the pens
                    // on it.
                    pen = sender as StripPen;
                    if (pen != null)
                    {
                        // An inactive pen is on no reader, so its new tag is picked up by the
                        // Active branch when it is next switched on.
                        if (pen.Active)
                        {
                            // The trace is cleared because its samples belong to the old tag.
                            pen.ClearData();
                            pen.ReadState = PlotPen.enumReadState.Active;
                            if (pen.DataType == enumDataType.OPC)
                            {
                                // CheckItems gets every tag in ReadOPCPens, which already includes
                                // this pen under its new tag.
                                opcRead.CheckItems(clsSetup.Setup.ReadOPCPens.Select(t => t.Tag).ToList());
                            }
                            if (pen.DataType == enumDataType.Logix)
                            {
                                var logix = clsSetup.Setup.LogixItems.FirstOrDefault(t => t.IPAddress == pen.IPAddress && t.RoutePath == pen.RoutePath);
                                if (logix != null)
                                {
                                    // The tag and format lists come from the pens on this connection
                                    // in the same order, so they line up by index.
                                    var pens = clsSetup.Setup.ReadLogixPens.Where(t => t.IPAddress == pen.IPAddress && t.RoutePath == pen.RoutePath).ToList();
                                    logix.CheckItems(pens.Select(t => t.Tag).ToList(), pens.Select(t => t.DataFormat).ToList());
                                    // The handler is attached to whatever tag object now carries
                                    // the new name.
                                    var tag = logix.Tags.FirstOrDefault(t => t.Tag == pen.Tag);
                                    if (tag != null)
                                    {
                                        tag.ReadEvent += clsSetup.Setup.LogixItem_ReadEvent;
                                    }
                                }
                            }
                            else if (pen.DataType == enumDataType.Micro8xx)
                            {
                                // Micro8xx, SLC500 and PLC5 repeat the Logix steps, matching the
                                // connection and its pens by IP address only.
                                var micro8xx = clsSetup.Setup.Micro8xxItems.FirstOrDefault(t => t.IPAddress == pen.IPAddress);
                                if (micro8xx != null)
                                {
                                    var pens = clsSetup.Setup.ReadMicro8xxPens.Where(t => t.IPAddress == pen.IPAddress).ToList();
                                    micro8xx.CheckItems(pens.Select(t => t.Tag).ToList(), pens.Select(t => t.DataFormat).ToList());
                                    var tag = micro8xx.Tags.FirstOrDefault(t => t.Tag == pen.Tag);
                                    if (tag != null)
                                    {
                                        tag.ReadEvent += clsSetup.Setup.Micro8xxItem_ReadEvent;
                                    }
                                }
                            }
                            else if (pen.DataType == enumDataType.SLC500)
                            {
                                var slc500 = clsSetup.Setup.SLC500Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress);
                                if (slc500 != null)
                                {
                                    var pens = clsSetup.Setup.ReadSLC500Pens.Where(t => t.IPAddress == pen.IPAddress).ToList();
                                    slc500.CheckItems(pens.Select(t => t.Tag).ToList(), pens.Select(t => t.DataFormat).ToList());
                                    var tag = slc500.Tags.FirstOrDefault(t => t.Tag == pen.Tag);
                                    if (tag != null)
                                    {
                                        tag.ReadEvent += clsSetup.Setup.SLC500Item_ReadEvent;
                                    }
                                }

                            }
                            else if (pen.DataType == enumDataType.PLC5)
                            {
                                var plc5 = clsSetup.Setup.PLC5Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress);
                                if (plc5 != null)
                                {
                                    var pens = clsSetup.Setup.ReadPLC5Pens.Where(t => t.IPAddress == pen.IPAddress).ToList();
                                    plc5.CheckItems(pens.Select(t => t.Tag).ToList(), pens.Select(t => t.DataFormat).ToList());
                                    var tag = plc5.Tags.FirstOrDefault(t => t.Tag == pen.Tag);
                                    if (tag != null)
                                    {
                                        tag.ReadEvent += clsSetup.Setup.PLC5Item_ReadEvent;
                                    }
                                }
                            }
                            else if (pen.DataType == enumDataType.S7)
                            {
                                // The tag and format lists are built only from pens on this exact
                                // driver. No event is attached, since S7 data arrives through
                                // DataReceived.
                                var S7 = clsSetup.Setup.S7Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress && t.CpuType == pen.CpuType && t.Rack == pen.Rack && t.Slot == pen.Slot);
                                if (S7 != null)
                                {
                                    var pens = clsSetup.Setup.ReadS7Pens.Where(t => t.IPAddress == pen.IPAddress && t.CpuType == pen.CpuType && t.Rack == pen.Rack && t.Slot == pen.Slot).ToList();
                                    S7.CheckItems(pens.Select(t => t.Tag).ToList(), pens.Select(t => t.DataFormat).ToList());

                                }
                            }
                            else if (pen.DataType == enumDataType.ModbusTCP)
                            {
                                // A Modbus TCP connection is found by its ModbusIPAddress.
                                // SetReadBatchs is run on it again without being passed a tag
                                // list.
                                var tcp = clsSetup.Setup.ModbusTCPItems.FirstOrDefault(t => t.ModbusIPAddress == pen.IPAddress);
                                if (tcp != null)
                                {
                                    tcp.SetReadBatchs();
                                }
                            }
                            else if (pen.DataType == enumDataType.ModbusRTU)
                            {
                                // All ModbusRTU pens share the one ModbusRTUItem, so it is
                                // rebatched without any lookup.
                                clsSetup.Setup.ModbusRTUItem.SetReadBatchs();
                            }
                        }
                    }
                }
                else if (clsSetup.Setup.isLive && e.PropertyName == "DataFormat")
                {
                    // Only S7 pens react to a live format change; pens of the other types keep the
                    // format their tag was subscribed with.
                    pen = sender as StripPen;
                    if (pen != null && pen.DataType == enumDataType.S7)
                    {
                        pen.ClearData();
                        pen.ReadState = PlotPen.enumReadState.Active;
                        //use this instead of Unsubscribe, Subscribe
                        var S7 = clsSetup.Setup.S7Items.FirstOrDefault(t => t.IPAddress == pen.IPAddress && t.CpuType == pen.CpuType && t.Rack == pen.Rack && t.Slot == pen.Slot);
                        if (S7 != null)
                        {
                            // The driver's existing entry for this tag is edited in place, so the
                            // tag stays subscribed on the running driver.
                            var item = S7.Tags.FirstOrDefault(t => t.Tag == pen.Tag);
                            if (item != null)
                            {
                                item.DataFormat = pen.DataFormat;
                                item.ReadReady = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the handler is reported here and not thrown back to the pen's
                // property setter. The pen passed here may be null.
                ReadError(pen, "Property Change", ex.Message);
            }
        }

        #endregion

    }
}
