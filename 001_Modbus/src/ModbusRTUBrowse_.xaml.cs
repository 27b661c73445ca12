/*
 * Browse window for Modbus RTU points: one shared instance that is hidden and shown again, bound
 * to its own RTUModbus connection and listing 1024 addresses under each of four point types.
 * Double-clicking a leaf raises ItemDoubleClick with a "type,tag,server" string. Dragging sends
 * every selected leaf as one string joined the same way. Both read the server number from
 * ModbusItem.LastServerAddress when the event fires.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using WPFTools;
using WPFTools.Controls;
using System.IO.Ports;

namespace Modbus
{
    /// <summary>
    /// Interaction logic for ModbusRTUBrowse.xaml
    /// </summary>
    public partial class ModbusRTUBrowse : Window
    {
        /// <summary>
        /// Built once by the static initializer; the constructor is private, so modbusBrowse is the
        /// only instance.
        /// </summary>
        private static readonly ModbusRTUBrowse instance = new ModbusRTUBrowse();
        public static ModbusRTUBrowse modbusBrowse { get { return instance; } }
        public RTUModbus RTUModbus { get; set; }
        public delegate void ItemDoubleClickHandler(string Item);
        public event ItemDoubleClickHandler ItemDoubleClick;
        private ModbusRTUBrowse()
        {
            InitializeComponent();
            RTUModbus = new RTUModbus();
            DataContext = RTUModbus;
            TVItem Server = new TVItem();
            Server.Label = "";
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

            // Builds four times 1024 leaves, one per type and index from 1 to 1024; ItemID records
            // which heading a leaf sits under, for the prefix mapping in the handlers.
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

        } // btnModbusPing_Click

        private void btnModbusRTUConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button toggles: it connects when disconnected and disconnects otherwise.
                if (!RTUModbus.Connected) RTUModbus.Connect();
                else RTUModbus.Disconnect();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Modbus RTU Connect Fail");
            }
        } // btnModbusRTUConnect_Click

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
            // An ItemID other than these four leaves Type empty, so the string then starts with a
            // comma.
            if (Item.ItemID == "MODDI") Type = "MODRDI";
            else if (Item.ItemID == "MODC") Type = "MODRC";
            else if (Item.ItemID == "MODIR") Type = "MODRIR";
            else if (Item.ItemID == "MODHR") Type = "MODRHR";
            // For a holding register whose PLCTag is 7, with LastServerAddress 2, this sends
            // MODRHR,7,2.
            ItemDoubleClick?.Invoke(Type + "," + Item.PLCTag + "," + ModbusItem.LastServerAddress.ToString());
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
                if (Item.ItemID == "MODDI") Type = "MODRDI";
                else if (Item.ItemID == "MODC") Type = "MODRC";
                else if (Item.ItemID == "MODIR") Type = "MODRIR";
                else if (Item.ItemID == "MODHR") Type = "MODRHR";
                // Each point adds three fields and a trailing comma, which TrimEnd removes at the
                // end, so two selected coils with PLCTag 3 and 4 and server 1 give
                // MODRC,3,1,MODRC,4,1.
                Tag += Type + "," + Item.PLCTag  + "," + ModbusItem.LastServerAddress.ToString() + ",";
            }

            DragDrop.DoDragDrop(tvBrowse, Tag.TrimEnd(','), DragDropEffects.All);
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancel the closing of browse window and just hide it
            e.Cancel = true;
            // WPF cannot show a window again once it has closed, so cancelling and hiding keeps
            // the single instance usable for later Show calls.
            Hide();
            base.OnClosing(e);
            if (Owner != null) Owner.Focus();
        }
    } // ModbusRTUBrowse
}
