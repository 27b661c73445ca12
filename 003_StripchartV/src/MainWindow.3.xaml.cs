/*
 * Turns tag picks from the PLC and Modbus browse windows into chart pens, opens and places those
 * browse windows, pings or connects to the configured devices, routes per-tag read faults to
 * ReadError, and starts or stops sampling. Every tag handler shares one slot rule over
 * clsSetup.Setup.Pens, driven by the current dgPenSetup selection. Each one fills the chosen pen's
 * source fields, sets Active last and then selects that pen in the grid, so the next pick lands at
 * or after it. Sampling start subscribes each source in a fixed order and stops at the first
 * failure.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using StripchartV.Data;
using LightPlot;
using WPFTools.Tools;
using System.Data.Common;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Documents;
using static LightPlot.PlotPen;
using Microsoft.Win32;

namespace StripchartV
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Picks a pen slot, then fills it as a Logix pen from a comma-separated string. With a
        /// grid cell selected, the tag goes into the selected pen if it is not Active, else into
        /// the next pen if that one is not Active, else into a new pen inserted right after it.
        /// With nothing selected, the first inactive pen in the list is reused, or a new one is
        /// appended.
        /// </summary>
        private void LogixBrowse_ItemDoubleClick(string AddTagString)
        {
            try
            {
                StripPen t = null;
                // Example: Pens [A active, B inactive, C active]. Selecting A fills B. Selecting C
                // fills a new pen appended at the end, because C is last. Selecting B fills B
                // itself.
                if (dgPenSetup.SelectedCells.Count > 0)
                {
                    var selected = dgPenSetup.SelectedCells[0].Item as StripPen;
                    // A selected cell whose row is not a StripPen gets a new pen appended in its
                    // place. That pen then goes through the same Active checks as a real
                    // selection.
                    if (selected == null)
                    {
                        selected = new StripPen();
                        clsSetup.Setup.Pens.Add(selected);
                    }

                    var index = clsSetup.Setup.Pens.IndexOf(selected);
                    if (!selected.Active)
                    {
                        t = selected;
                    }
                    else if ((index < clsSetup.Setup.Pens.Count - 1) && !clsSetup.Setup.Pens[index + 1].Active)
                    {                    
                        // Reusing the free neighbour keeps related tags next to each other without
                        // growing the list.
                        t = clsSetup.Setup.Pens[index + 1];
                    }
                    else
                    {
                        // Insert keeps the new pen directly below the selection. Example: Pens [A,
                        // B] both active with A selected puts the new pen at index 1 and shifts B
                        // to 2. When the selection is last, Add gives the same position.
                        t = new StripPen();
                        if (index < clsSetup.Setup.Pens.Count - 1)
                            clsSetup.Setup.Pens.Insert(index + 1, t);
                        else
                            clsSetup.Setup.Pens.Add(t);
                    }
                    // keep same group                    
                    t.Group = selected.Group;
                }
                else
                {
                    // This path copies no group, unlike the selection path above.
                    t = clsSetup.Setup.Pens.FirstOrDefault(p => !p.Active);
                    if (t == null)
                    {
                        t = new StripPen();
                        clsSetup.Setup.Pens.Add(t);
                    }
                }

                t.DataType = enumDataType.Logix;
                // Field layout used here: res[0] is a source marker, res[2] the tag and res[4] a
                // numeric data-format code. A string with too few fields throws
                // IndexOutOfRangeException, which the catch below shows. Any pen already added
                // above stays in Pens.
                var res = AddTagString.Split(new char[] { ',' });
                string newtag = res[2];
                // Address and route come from the Logix browse window's current connection, not
                // from the string, so the pen follows whatever controller that window is set to.
                t.IPAddress = PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix.IPAddress;
                t.RoutePath = PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix.RoutePath;
                // For an "L5X" string, res[4] is never read because && short-circuits, so such
                // strings may have only three fields. Otherwise a non-numeric field 4 just leaves
                // DataFormat as it was.
                if (res[0] != "L5X" && ushort.TryParse(res[4], out ushort df))
                    t.DataFormat = PLCReadLib.Data.Format.GetFormat(df);
                t.SetTag(newtag);
                // Activated only after tag and format are set.
                t.Active = true;

                // Both row and cell selection are cleared before selecting t. The next
                // double-click then starts from t, so picks fill t or the slots just after it.
                dgPenSetup.UnselectAll();
                dgPenSetup.UnselectAllCells();
                dgPenSetup.SelectedItem = t;

            }
            catch (Exception ex)
            {
                // Any failure in slot choice or parsing ends here as a message box instead of
                // leaving the handler.
                MessageBox.Show(ex.Message, "Logix Tag Add");
            }
        }

        /// <summary>
        /// Maps a Logix fault back to the first pen whose Tag matches. When none matches, pt is
        /// null and still goes to ReadError, as the start-up path below also does.
        /// </summary>
        private void Logix_ErrorEvent(string Tag, string Fault, string Details)
        {
            var pt = clsSetup.Setup.Pens.FirstOrDefault(t => t.Tag == Tag);
            ReadError(pt, Fault, Details);
        }

        /// <summary>
        /// Pings the Logix browse window's address and shows the result in colour: green for
        /// Success, red for any other status.
        /// </summary>
        private void btnLogixPing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The 120 ms timeout bounds how long this synchronous Send holds the UI thread. A
                // PingException, such as one for an address that does not resolve, lands in the
                // catch.
                var pingReply = ping.Send(PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix.IPAddress, 120);
                tbLogixPing.Text = pingReply.Status.ToString();
                if(pingReply.Status == IPStatus.Success)
                    tbLogixPing.Foreground = new SolidColorBrush(Colors.Green);
                else
                    tbLogixPing.Foreground = new SolidColorBrush(Colors.Red);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ping Fail");
            }
        }

        /// <summary>
        /// Shows the single shared Micro8xx browse window, or brings it forward if it is already
        /// showing.
        /// </summary>
        private void btnMicro8xxBrowse_Click(object sender, RoutedEventArgs e)
        {
            if (!PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.IsVisible)
            {
                // Setting Owner keeps the browse window above this one and minimises it along with
                // this one.
                PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Owner = this;
                // Puts the window's right edge at this window's right edge, 100 units from the
                // top. PointToScreen gives screen coordinates, which are then scaled by Misc.Wfct
                // and Misc.Hfct before use as Left and Top.
                var p = this.PointToScreen(new Point(this.ActualWidth - PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Width, 100));                
                PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Left = p.X / Misc.Wfct;
                PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Top = p.Y / Misc.Hfct;
                PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Show();
            }
            else
                PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Focus();
            // Applied on both paths, so a minimised browse window is restored whether it was just
            // shown or only focused.
            PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.WindowState = WindowState.Normal;

        }
        /// <summary>
        /// Same slot rule as LogixBrowse_ItemDoubleClick. Here the device address is read from the
        /// string (res[3]) instead of from the browse window.
        /// </summary>
        private void Micro8xxBrowse_ItemDoubleClick(string AddTagString)
        {
            try
            {
                StripPen t = null;
                if (dgPenSetup.SelectedCells.Count > 0)
                {
                    var selected = dgPenSetup.SelectedCells[0].Item as StripPen;
                    if (selected == null)
                    {
                        selected = new StripPen();
                        clsSetup.Setup.Pens.Add(selected);
                    }

                    var index = clsSetup.Setup.Pens.IndexOf(selected);
                    if (!selected.Active)
                    {
                        t = selected;
                    }
                    else if ((index < clsSetup.Setup.Pens.Count - 1) && !clsSetup.Setup.Pens[index + 1].Active)
                    {                        
                        t = clsSetup.Setup.Pens[index + 1];
                    }
                    else
                    {
                        t = new StripPen();
                        if (index < clsSetup.Setup.Pens.Count - 1)
                            clsSetup.Setup.Pens.Insert(index + 1, t);
                        else
                            clsSetup.Setup.Pens.Add(t);
                    }

                    // keep same group                    
                    t.Group = selected.Group;
                }
                else
                {
                    t = clsSetup.Setup.Pens.FirstOrDefault(p => !p.Active);
                    if (t == null)
                    {
                        t = new StripPen();
                        clsSetup.Setup.Pens.Add(t);
                    }
                }

                // The data type is set first, so the fields below are read as Micro8xx settings.
                t.DataType = enumDataType.Micro8xx;
                var res = AddTagString.Split(new char[] { ',' });
                string newtag = res[2];
                t.IPAddress = res[3];
                // Uses Parse, not TryParse, so a missing or non-numeric format code throws. The
                // catch below then shows it, and the pen is not activated.
                ushort df = ushort.Parse(res[4]);
                t.DataFormat = PLCReadLib.Data.Format.GetFormat(df);
                t.SetTag(newtag);
                t.Active = true;

                dgPenSetup.UnselectAll();
                dgPenSetup.UnselectAllCells();
                dgPenSetup.SelectedItem = t;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Micro8xx Tag Add");
            }
        }

        /// <summary>
        /// Same tag-to-pen lookup as Logix_ErrorEvent, for Micro8xx faults.
        /// </summary>
        private void Micro8xx_ErrorEvent(string Tag, string Fault, string Details)
        {
            var pt = clsSetup.Setup.Pens.FirstOrDefault(t => t.Tag == Tag);
            ReadError(pt, Fault, Details);
        }

        /// <summary>
        /// Pings the Micro8xx browse window's current address with the same 120 ms timeout and the
        /// same colour coding.
        /// </summary>
        private void btnMicro8xxPing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var pingReply = ping.Send(PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Micro8xx.IPAddress, 120);
                tbMicro8xxPing.Text = pingReply.Status.ToString();
                if (pingReply.Status == IPStatus.Success)
                    tbMicro8xxPing.Foreground = new SolidColorBrush(Colors.Green);
                else
                    tbMicro8xxPing.Foreground = new SolidColorBrush(Colors.Red);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ping Fail");
            }
        }


        /// <summary>
        /// The SLC500 address is taken from the shared SLC500 data object rather than from a browse
        /// window.
        /// </summary>
        private void btnSLC500Ping_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var pingReply = ping.Send(PLCReadLib.Data.SLC500.slc500.SLC500Logix.IPAddress, 120);
                tbSLC500Ping.Text = pingReply.Status.ToString();
                if (pingReply.Status == IPStatus.Success)
                    tbSLC500Ping.Foreground = new SolidColorBrush(Colors.Green);
                else
                    tbSLC500Ping.Foreground = new SolidColorBrush(Colors.Red);
            }
            catch (Exception ex)
            { 
                MessageBox.Show(ex.Message, "Ping Fail");
            }
        }

        /// <summary>
        /// The PLC5 address is taken from the shared PLC5 data object. Its display and error
        /// handling match the other ping buttons.
        /// </summary>
        private void btnPLC5Ping_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var pingReply = ping.Send(PLCReadLib.Data.PLC5.plc5.PLC5Logix.IPAddress, 120);
                tbPLC5Ping.Text = pingReply.Status.ToString();
                if (pingReply.Status == IPStatus.Success)
                    tbPLC5Ping.Foreground = new SolidColorBrush(Colors.Green);
                else
                    tbPLC5Ping.Foreground = new SolidColorBrush(Colors.Red);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ping Fail");
            }
        }

        
        /// <summary>
        /// Same show-or-focus and right-edge placement as the Micro8xx browse button, for the S7
        /// browse window.
        /// </summary>
        private void btnS7Browse_Click(object sender, RoutedEventArgs e)
        {
            if (!PLCReadLib.Controls.S7Browse.s7Browse.IsVisible)
            {
                PLCReadLib.Controls.S7Browse.s7Browse.Owner = this;
                var p = this.PointToScreen(new Point(this.ActualWidth - PLCReadLib.Controls.S7Browse.s7Browse.Width, 100));                
                PLCReadLib.Controls.S7Browse.s7Browse.Left = p.X / Misc.Wfct;
                PLCReadLib.Controls.S7Browse.s7Browse.Top = p.Y / Misc.Hfct;
                PLCReadLib.Controls.S7Browse.s7Browse.Show();
            }
            else
                PLCReadLib.Controls.S7Browse.s7Browse.Focus();
            PLCReadLib.Controls.S7Browse.s7Browse.WindowState = WindowState.Normal;
        }
        /// <summary>
        /// Same slot rule as LogixBrowse_ItemDoubleClick. The S7 string supplies the label
        /// (res[1]), tag (res[2]), address (res[3]) and format code (res[4]).
        /// </summary>
        private void S7Browse_ItemDoubleClick(string AddTagString)
        {
            try
            {
                StripPen t = null;
                if (dgPenSetup.SelectedCells.Count > 0)
                {
                    var selected = dgPenSetup.SelectedCells[0].Item as StripPen;
                    if (selected == null)
                    {
                        selected = new StripPen();
                        clsSetup.Setup.Pens.Add(selected);
                    }

                    var index = clsSetup.Setup.Pens.IndexOf(selected);
                    if (!selected.Active)
                    {
                        t = selected;
                    }
                    else if ((index < clsSetup.Setup.Pens.Count - 1) && !clsSetup.Setup.Pens[index + 1].Active)
                    {                        
                        t = clsSetup.Setup.Pens[index + 1];
                    }
                    else
                    {
                        t = new StripPen();
                        if (index < clsSetup.Setup.Pens.Count - 1)
                            clsSetup.Setup.Pens.Insert(index + 1, t);
                        else
                            clsSetup.Setup.Pens.Add(t);
                    }
                    // keep same group
                    t.Group = selected.Group;
                }
                else
                {
                    t = clsSetup.Setup.Pens.FirstOrDefault(p => !p.Active);
                    if (t == null)
                    {
                        t = new StripPen();
                        clsSetup.Setup.Pens.Add(t);
                    }
                }

                t.DataType = enumDataType.S7;
                var res = AddTagString.Split(new char[] { ',' });
                // Label and Tag are assigned directly here instead of through SetTag, which the
                // other handlers use.
                t.Label = res[1];
                t.Tag = res[2];
                t.IPAddress = res[3];
                // The string carries no CPU, rack or slot: the pen takes the browse window's.
                var s7 = PLCReadLib.Controls.S7Browse.s7Browse.S7;
                t.CpuType = s7.CpuType; t.Rack = s7.Rack; t.Slot = s7.Slot;
                // As with Micro8xx, a bad format code throws and is shown by the catch. Active is
                // never set in that case.
                ushort df = ushort.Parse(res[4]);
                t.DataFormat = PLCReadLib.Data.Format.GetFormat(df);
                t.Active = true;

                dgPenSetup.UnselectAll();
                dgPenSetup.UnselectAllCells();
                dgPenSetup.SelectedItem = t;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "S7 Tag Add");
            }
        }

        /// <summary>
        /// Same tag-to-pen lookup as Logix_ErrorEvent, for S7 faults.
        /// </summary>
        private void S7_ErrorEvent(string Tag, string Fault, string Details)
        {
            var pt = clsSetup.Setup.Pens.FirstOrDefault(t => t.Tag == Tag);
            ReadError(pt, Fault, Details);
        }

        /// <summary>
        /// Pings the S7 browse window's current address with a 120 ms timeout.
        /// </summary>
        private void btnS7Ping_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var pingReply = ping.Send(PLCReadLib.Controls.S7Browse.s7Browse.S7.IPAddress, 120);
                tbS7Ping.Text = pingReply.Status.ToString();
                if (pingReply.Status == IPStatus.Success)
                    tbS7Ping.Foreground = new SolidColorBrush(Colors.Green);
                else
                    tbS7Ping.Foreground = new SolidColorBrush(Colors.Red);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ping Fail");
            }
        }

        /// <summary>
        /// Same show-or-focus and placement logic, for the Modbus TCP browse window.
        /// </summary>
        private void btnModbusBrowseItems_Click(object sender, RoutedEventArgs e)
        {
            if (!Modbus.ModbusTCPBrowse.modbusBrowse.IsVisible)
            {
                Modbus.ModbusTCPBrowse.modbusBrowse.Owner = this;
                var p = this.PointToScreen(new Point(this.ActualWidth - Modbus.ModbusTCPBrowse.modbusBrowse.Width, 100));                
                Modbus.ModbusTCPBrowse.modbusBrowse.Left = p.X / Misc.Wfct;
                Modbus.ModbusTCPBrowse.modbusBrowse.Top = p.Y / Misc.Hfct;
                Modbus.ModbusTCPBrowse.modbusBrowse.Show();
            }
            else
                Modbus.ModbusTCPBrowse.modbusBrowse.Focus();
            Modbus.ModbusTCPBrowse.modbusBrowse.WindowState = WindowState.Normal;
        }

        /// <summary>
        /// Fills a Modbus TCP pen from a browse string whose prefix gives the register kind. This
        /// handler has no try/catch, so a string with too few fields throws out of it.
        /// </summary>
        private void ModbusTCPBrowse_ItemDoubleClick(string AddTagString)
        {
            StripPen t = null;
            // Prefixes are tested in order, and any prefix not listed keeps the Coil default.
            // Example: "MODTIR..." gives InputRegister, while an unlisted prefix gives Coil.
            Modbus.enumModbusType mt = Modbus.enumModbusType.Coil;
            if (AddTagString.StartsWith("MODTDI"))
                mt = Modbus.enumModbusType.DiscreteInput;
            else if (AddTagString.StartsWith("MODTC"))
                mt = Modbus.enumModbusType.Coil;
            else if(AddTagString.StartsWith("MODTIR"))
                mt = Modbus.enumModbusType.InputRegister;
            else if (AddTagString.StartsWith("MODTHR"))
                mt = Modbus.enumModbusType.HoldingRegister;

            // Same selection-based slot rule as the other handlers.
            if (dgPenSetup.SelectedCells.Count > 0)
            {                
                var selected = dgPenSetup.SelectedCells[0].Item as StripPen;
                if (selected == null)
                {
                    selected = new StripPen();
                    clsSetup.Setup.Pens.Add(selected);                    
                }

                var index = clsSetup.Setup.Pens.IndexOf(selected);
                if (!selected.Active)
                {
                    t = selected;
                }
                else if (index < clsSetup.Setup.Pens.Count - 1 && !clsSetup.Setup.Pens[index + 1].Active)
                {                    
                    t = clsSetup.Setup.Pens[index + 1];
                }
                else
                {
                    t = new StripPen();
                    if (index < clsSetup.Setup.Pens.Count - 1)                    
                        clsSetup.Setup.Pens.Insert(index + 1, t);                    
                    else
                        clsSetup.Setup.Pens.Add(t);                    
                }

                // keep same group
                t.Group = selected.Group;
            }
            else
            {
                // With no selection, this loop stops at the first inactive pen, the same result as
                // FirstOrDefault in the other handlers. Without one, a pen is appended.
                bool found = false;
                foreach(StripPen pen in clsSetup.Setup.Pens)
                {
                    if (!pen.Active)
                    {
                        found = true;
                        t = pen;
                        break;
                    }
                }
                if (!found)
                {
                    t = new StripPen();                    
                    clsSetup.Setup.Pens.Add(t);
                }
            }
            
            t.DataType = enumDataType.ModbusTCP;
            // The register kind is stored alongside the data type so reads use the right Modbus
            // function.
            t.ModType = mt;

            // Field layout: ao[1] is the register address passed to SetTag and ao[2] is the device
            // IP.
            var ao = AddTagString.Split(new char[] { ',' });
            var tm = ao[1];
            t.IPAddress = ao[2];
            t.SetTag(tm);
            // Switched on last, so a pen added while live subscribes with its address and tag.
            t.Active = true;
            dgPenSetup.UnselectAll();
            dgPenSetup.UnselectAllCells();
            dgPenSetup.SelectedItem = t;            
        }

        /// <summary>
        /// Toggles the shared Modbus TCP connection: disconnects when connected, otherwise tries to
        /// connect.
        /// </summary>
        private void btnModbusTCPConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!Modbus.ModbusTCPBrowse.modbusBrowse.tcpModbus.Connected)
                {
                    // A reachability ping gates Connect. On a non-Success reply nothing happens
                    // and no message is shown, so the button simply has no visible effect.
                    var pingReply = ping.Send(Modbus.ModbusTCPBrowse.modbusBrowse.tcpModbus.ModbusIPAddress, 120);
                    if (pingReply.Status == IPStatus.Success)
                        Modbus.ModbusTCPBrowse.modbusBrowse.tcpModbus.Connect();
                }
                else
                    Modbus.ModbusTCPBrowse.modbusBrowse.tcpModbus.Disconnect();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Modbus TCP Ping Fail");
            }

        }

        /// <summary>
        /// Toggles the Modbus RTU connection directly, with no ping, since the shown code gives
        /// this link no IP address to ping.
        /// </summary>
        private void btnModbusRTUConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!Modbus.ModbusRTUBrowse.modbusBrowse.RTUModbus.Connected)
                    Modbus.ModbusRTUBrowse.modbusBrowse.RTUModbus.Connect();
                else
                    Modbus.ModbusRTUBrowse.modbusBrowse.RTUModbus.Disconnect();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Modbus RTU Connect Fail");
            }
        }


        /// <summary>
        /// Same show-or-focus and placement logic, for the Modbus RTU browse window.
        /// </summary>
        private void btnModbusRTUBrowseItems_Click(object sender, RoutedEventArgs e)
        {
            if (!Modbus.ModbusRTUBrowse.modbusBrowse.IsVisible)
            {
                Modbus.ModbusRTUBrowse.modbusBrowse.Owner = this;
                var p = this.PointToScreen(new Point(this.ActualWidth - Modbus.ModbusRTUBrowse.modbusBrowse.Width, 100));                
                Modbus.ModbusRTUBrowse.modbusBrowse.Left = p.X / Misc.Wfct;
                Modbus.ModbusRTUBrowse.modbusBrowse.Top = p.Y / Misc.Hfct;
                Modbus.ModbusRTUBrowse.modbusBrowse.Show();
            }
            else
                Modbus.ModbusRTUBrowse.modbusBrowse.Focus();
            Modbus.ModbusRTUBrowse.modbusBrowse.WindowState = WindowState.Normal;
        }

        /// <summary>
        /// Mirror of ModbusTCPBrowse_ItemDoubleClick for Modbus RTU. It uses the "MODR..." prefixes
        /// and has no try/catch.
        /// </summary>
        private void ModbusRTUBrowse_ItemDoubleClick(string AddTagString)
        {
            StripPen t = null;
            Modbus.enumModbusType mt = Modbus.enumModbusType.Coil;
            if (AddTagString.StartsWith("MODRDI"))
                mt = Modbus.enumModbusType.DiscreteInput;
            else if (AddTagString.StartsWith("MODRC"))
                mt = Modbus.enumModbusType.Coil;
            else if (AddTagString.StartsWith("MODRIR"))
                mt = Modbus.enumModbusType.InputRegister;
            else if (AddTagString.StartsWith("MODRHR"))
                mt = Modbus.enumModbusType.HoldingRegister;

            if (dgPenSetup.SelectedCells.Count > 0)
            {                
                var selected = dgPenSetup.SelectedCells[0].Item as StripPen;
                if (selected == null)
                {
                    selected = new StripPen();
                    clsSetup.Setup.Pens.Add(selected);
                }

                var index = clsSetup.Setup.Pens.IndexOf(selected);
                if (!selected.Active)
                {
                    t = selected;
                }
                else if (index < clsSetup.Setup.Pens.Count - 1 && !clsSetup.Setup.Pens[index + 1].Active)
                {                    
                    t = clsSetup.Setup.Pens[index + 1];
                }
                else
                {
                    t = new StripPen();                    
                    if (index < clsSetup.Setup.Pens.Count - 1)                    
                        clsSetup.Setup.Pens.Insert(index + 1, t);                    
                    else
                        clsSetup.Setup.Pens.Add(t);                    
                }

                // keep same group
                t.Group = selected.Group;
            }
            else
            {
                bool found = false;
                foreach (StripPen pen in clsSetup.Setup.Pens)
                {
                    if (!pen.Active)
                    {
                        found = true;
                        t = pen;
                        break;
                    }
                }
                if (!found)
                {
                    t = new StripPen();                    
                    clsSetup.Setup.Pens.Add(t);
                }
            }

            t.DataType = enumDataType.ModbusRTU;
            t.ModType = mt;
            

            // Field layout: ao[1] is the register address and ao[2] the server address.
            var ao = AddTagString.Split(new char[] { ',' });
            var tm = ao[1];
            // A non-numeric server address leaves ServerAddress unchanged instead of throwing.
            if (int.TryParse(ao[2], out int sa))
                t.ServerAddress = sa;
            t.SetTag(tm);
            // Switched on last, so a pen added while live subscribes with its address and tag.
            t.Active = true;

            dgPenSetup.UnselectAll();
            dgPenSetup.UnselectAllCells();
            dgPenSetup.SelectedItem = t;            
        }

        /// <summary>
        /// Pings the Modbus TCP browse window's address. The RTU link is not checked here.
        /// </summary>
        private void btnModbusPing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var pingReply = ping.Send(Modbus.ModbusTCPBrowse.modbusBrowse.tcpModbus.ModbusIPAddress, 120);
                tbModbusPing.Text = pingReply.Status.ToString();
                if (pingReply.Status == IPStatus.Success)
                    tbModbusPing.Foreground = new SolidColorBrush(Colors.Green);
                else
                    tbModbusPing.Foreground = new SolidColorBrush(Colors.Red);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ping Fail");
            }
        }

        /// <summary>
        /// Unlike the other error handlers, this one queues the lookup and ReadError onto the
        /// window's dispatcher with BeginInvoke. Pens and the UI are therefore touched on the UI
        /// thread, and the caller does not wait.
        /// </summary>
        private void ModbusRTUItem_ModbusErrorEvent(string Tag, string Fault, string Details)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var pt = clsSetup.Setup.Pens.FirstOrDefault(t => t.Tag == Tag);
                ReadError(pt, Fault, Details);
            }));
        }

        /// <summary>
        /// Start/stop toggle driven by clsSetup.Setup.isLive. When not live it prepares the charts,
        /// subscribes every source and begins scanning. When live it calls StopReset.
        /// </summary>
        private void btnSample_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!clsSetup.Setup.isLive)
                {
                    // Where is lazy, so Count() below walks Pens and counts the pens whose Active
                    // flag is set at that moment.
                    clsSetup.Setup.ActivePens = clsSetup.Setup.Pens.Where(t => t.Active);
                    // Start is refused before any state changes when no pen is active, so no
                    // cleanup is needed on this path.
                    if (clsSetup.Setup.ActivePens.Count() < 1)
                    {
                        MessageBox.Show("No pens are active", "StripchartV Start Sampling");
                        return;
                    }
                    
                    // Old data is cleared and the status set to Starting before any subscribe
                    // runs.
                    ClearData();
                    Status = enumStatus.Starting;

                    // The wait cursor covers the subscribe calls, which may take time. The two
                    // automap menu items stay disabled while sampling.
                    Mouse.OverrideCursor = Cursors.Wait;
                    mniOPCAutomap.IsEnabled = false;
                    mniLogixAutomap.IsEnabled = false;

                    ChartControl.chartControl.btnSample.Content = "Stop";

                    ChartControl.chartControl.CursorSelect.Reset();
                    ChartControl.chartControl.ShowValue = true;
                    // Opens the time axis as a trailing window ending at now. Example: XSpan.Span
                    // 60 gives Min -60 and Max 0.
                    ChartControl.chartControl.XSpan.Min = -ChartControl.chartControl.XSpan.Span;
                    ChartControl.chartControl.XSpan.Max = 0;
                    XYChartControl.chartControl.ShowValue = true;

                    // Sources subscribe in a fixed order: OPC, Logix, Micro8xx, S7, Modbus TCP,
                    // Modbus RTU, SLC500, PLC5. The first false calls StopReset and returns. Only
                    // the OPC failure raises a ReadError from here.
                    if (!clsSetup.Setup.OPCSubscribe())
                    {
                        ReadError(null, "Sample Error", $"OPC Server '{OPC.OPCRead.opcRead.OPCServer}' Subscribe Error");
                        StopReset();
                        return;
                    }

                    // No message is raised here for this or later failures, so any report must
                    // come from the subscribe calls themselves.
                    if (!clsSetup.Setup.LogixSubscribe())
                    {
                        StopReset();
                        return;
                    }

                    if (!clsSetup.Setup.Micro8xxSubscribe())
                    {
                        StopReset();
                        return;
                    }

                    if (!clsSetup.Setup.S7Subscribe())
                    {
                        StopReset();
                        return;
                    }

                    if (!clsSetup.Setup.ModbusTCPSubscribe())
                    {
                        StopReset();
                        return;
                    }

                    if (!clsSetup.Setup.ModbusRTUSubscribe())
                    {
                        StopReset();
                        return;
                    }

                    if (!clsSetup.Setup.SLC500Subscribe())
                    {
                        StopReset();
                        return;
                    }

                    if (!clsSetup.Setup.PLC5Subscribe())
                    {
                        StopReset();
                        return;
                    }

                    // The trigger flag is cleared, and each active pen is marked First so its next
                    // value is handled as a first reading.
                    Triggered = false;
                    foreach (var t in clsSetup.Setup.ActivePens)
                    {
                        t.ReadState = enumReadState.First;
                    }

                    Status = enumStatus.Running;

                    // The setup and the plot's time axis both take their start time from now, so
                    // sample times line up with the chart.
                    clsSetup.Setup.StartTime = DateTime.Now;
                    LightPlot.XSpan.StartTime = DateTime.Now;
                    ChartControl.chartControl.btnPause.IsEnabled = true;

                    // Start sampling
                    clsSetup.Setup.isLive = true;

                    // isLive is already true before the first Read and Scan, so code they reach
                    // sees the running state.
                    clsSetup.Setup.Read();
                    // Both stopwatches start together with the first scan.
                    swScan.Start();
                    swPlot.Start();                    
                    Scan();

                    // if using logging
                    if(isUseLogging)
                    {
                        // Both log timestamps start from now, so the first log and save intervals
                        // count from the start of sampling.
                        LastLog = DateTime.Now;
                        LastLogSave = DateTime.Now;
                    }
                }
                else
                {
                    StopReset();
                }
            }
            catch (Exception ex)
            {
                // An exception at any step undoes the start through StopReset before the message
                // is shown.
                StopReset();
                MessageBox.Show(ex.Message, "Sample Error");
            }
            // Clears the wait cursor after a normal start, a stop, or a caught exception.
            Mouse.OverrideCursor = null;
        }
    }
}
