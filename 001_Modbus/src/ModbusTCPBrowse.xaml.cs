/*
 * Browse window for Modbus TCP points, built like the RTU window: one shared instance bound to a
 * TCPModbus connection, with 1024 addresses under each of four point types. Its Ping button
 * reports the device's reply status in colour. Its Connect button connects only after a successful
 * ping, or disconnects when a connection is already open. Double-click and drag hand out
 * "type,tag,IP address" strings, taking the address from tcpModbus when the event fires.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using WPFTools;
using WPFTools.Controls;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Modbus
{
    /// <summary>
    /// Interaction logic for ModbusTCPBrowse.xaml
    /// </summary>
    public partial class ModbusTCPBrowse : Window
    {
        /// <summary>
        /// Built once by the static initializer; the constructor is private, so this is the only
        /// instance, reached through modbusBrowse.
        /// </summary>
        private static readonly ModbusTCPBrowse instance = new ModbusTCPBrowse();
        public static ModbusTCPBrowse modbusBrowse { get { return instance; } }
        /// <summary>
        /// This one Ping object is reused by every press of the Ping and Connect buttons.
        /// </summary>
        Ping ping = new Ping();
        public TCPModbus  tcpModbus { get; set; }
        public delegate void ItemDoubleClickHandler(string Item);
        public event ItemDoubleClickHandler ItemDoubleClick;
        private ModbusTCPBrowse()
        {
            InitializeComponent();
            tcpModbus = new TCPModbus();
            DataContext = tcpModbus;
            TVItem Server = new TVItem();
            // The root is labelled with the address held when the window is built.
            Server.Label = tcpModbus.ModbusIPAddress;
            KeyDown += ModbusBrowse_KeyDown;
            tvBrowse.ItemDoubleClicked += TvBrowse_MouseDoubleClick;
            this.tvBrowse.ItemDrag += TvBrowse_ItemDrag;

            TVItem DisSubHeading = new TVItem("Discrete Inputs", "", false);
            Server.Items.Add(DisSubHeading);
            TVItem CoilSubHeading = new TVItem("Coils", "", false);
            Server.Items.Add(CoilSubHeading);
            TVItem AISubHeading = new TVItem("Input Registers", "", false);
            Server.Items.Add(AISubHeading);
            TVItem AOSubHeading = new TVItem("Holding Registers", "", false);
            Server.Items.Add(AOSubHeading);

            // Four times 1024 leaves, one per type and index from 1 to 1024; ItemID records the
            // heading for the prefix mapping in the handlers.
            for (int i = 1; i <= 1024; i++)
            {
                TVItem Item = new TVItem("Discrete Inputs " + i.ToString(), i.ToString(), true);
                Item.ItemID = "MODDI";
                DisSubHeading.Items.Add(Item);

                Item = new TVItem("Coils " + i.ToString(), i.ToString(), true);
                Item.ItemID = "MODC";
                CoilSubHeading.Items.Add(Item);

                Item = new TVItem("Input Registers " + i.ToString(), i.ToString(), true);
                Item.ItemID = "MODIR";
                AISubHeading.Items.Add(Item);

                Item = new TVItem("Holding Registers " + i.ToString(), i.ToString(), true);
                Item.ItemID = "MODHR";
                AOSubHeading.Items.Add(Item);


            }

            tvBrowse.Init(Server);
        }
        private void btnModbusPing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Send blocks the UI thread for up to 120 ms. Any status other than Success, such
                // as TimedOut, is shown in red, and exceptions, for example from an address that
                // cannot be resolved, go to a message box.
                PingReply pReply = ping.Send(tcpModbus.ModbusIPAddress, 120);
                tbModbusPing.Text = pReply.Status.ToString();
                if (pReply.Status == IPStatus.Success)
                {
                    tbModbusPing.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    tbModbusPing.Foreground = new SolidColorBrush(Colors.Red);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ping Fail");
            }
        }
        private void btnModbusTCPConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!tcpModbus.Connected)
                {
                    Ping myPing = ping;
                    // A failed ping skips Connect without any message; only an exception is
                    // reported.
                    PingReply reply = myPing.Send(tcpModbus.ModbusIPAddress, 120);
                    if (reply.Status == IPStatus.Success)
                    {
                        tcpModbus.Connect();
                    }
                }
                else tcpModbus.Disconnect();   
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Connect Fail");
            }
        }
        private void ModbusBrowse_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape hides the window instead of closing it and gives focus back to the owner,
                // if there is one.
                Hide();
                if (Owner != null) Owner.Focus();
            }
        }
        private void TvBrowse_MouseDoubleClick(object sender, EventArgs e)
        {
            TVItem Item = sender as TVItem;
            if (Item == null || !Item.isItem) return;
            string Type = "";
            // Same mapping as the drag handler; an unknown ItemID leaves Type empty.
            if (Item.ItemID == "MODDI") Type = "MODTDI";
            else if (Item.ItemID == "MODC") Type = "MODTC";
            else if (Item.ItemID == "MODIR") Type = "MODTIR";
            else if (Item.ItemID == "MODHR") Type = "MODTHR";
            // For a coil whose PLCTag is 12 the string is MODTC,12, followed by a comma and the
            // current address text.
            ItemDoubleClick?.Invoke(Type + "," + Item.PLCTag + "," + tcpModbus.ModbusIPAddress);
        }
        private void TvBrowse_ItemDrag(object sender, EventArgs e)
        {
            // Only selected leaves count and headings are skipped; nothing is dragged when none
            // are selected.
            var s = tvBrowse.AllItems.Where(t => t.isSelected == true && t.isItem);
            if (s.Count() < 1) return;
            var item = s.First();
            string Tag = "";
            foreach (TVItem Item in s)
            {
                string Type = "";
                if (Item.ItemID == "MODDI") Type = "MODTDI";
                else if (Item.ItemID == "MODC") Type = "MODTC";
                else if (Item.ItemID == "MODIR") Type = "MODTIR";
                else if (Item.ItemID == "MODHR") Type = "MODTHR";
                // Points are joined by commas with one trailing comma that TrimEnd removes, so
                // each point is three consecutive comma-separated fields.
                Tag += Type + "," + Item.PLCTag + "," + tcpModbus.ModbusIPAddress + ",";
            }

            DragDrop.DoDragDrop(tvBrowse, Tag.TrimEnd(','), DragDropEffects.All);
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancel the closing of browse window and just hide it
            e.Cancel = true;
            // WPF cannot show a window again after it has closed, so hiding it keeps the shared
            // instance reusable.
            Hide();
            base.OnClosing(e);
            if (Owner != null) Owner.Focus();
        }
    } // ModbusTCPBrowse
}
