using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using WPFTools.Controls;

namespace OPC
{
    /// <summary>
    /// Interaction logic for OPCBrowse.xaml: the item browser of the connected OPC server.
    /// </summary>
    public partial class OPCBrowse : Window
    {
        /// <summary>
        /// Created once at type initialization. The constructor is private, so every caller shares
        /// this window and its tree.
        /// </summary>
        private static readonly OPCBrowse instance = new OPCBrowse();
        public static OPCBrowse opcBrowse { get { return instance; } }
        public delegate void ItemDoubleClickHandler(string Item);
        public event ItemDoubleClickHandler ItemDoubleClick;
        /// <summary>
        /// The root node, labelled with the server's name; its children follow the connection.
        /// </summary>
        private readonly TVItem Server = new TVItem();

        private OPCBrowse()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hooks the tree and the reader's connection. The tree is rebuilt at every connect and
        /// emptied at every disconnect.
        /// </summary>
        public void Init()
        {
            DataContext = OPCRead.opcRead;
            KeyDown += OPCBrowse_KeyDown;
            tvBrowse.ItemDoubleClicked += TvBrowse_MouseDoubleClick;
            OPCRead.opcRead.PropertyChanged += OPCRead_PropertyChanged;
            tvBrowse.Init(Server);
            Fill();
        }

        private void OPCRead_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The reader may change state off the UI thread.
            if (e.PropertyName == "Connected") Dispatcher.Invoke(new Action(Fill));
        }

        private void Fill()
        {
            Server.Items.Clear();
            Server.Label = OPCRead.opcRead.OPCServer;
            if (OPCRead.opcRead.Connected) AddBranch(Server, "");
        }

        /// <summary>
        /// Adds the branches under path, each filled in turn, then its items. An item's PLCTag
        /// and ItemID are its item id; its label is the id's last part.
        /// </summary>
        private void AddBranch(TVItem node, string path)
        {
            foreach (string b in OPCRead.opcRead.Browse(path, false))
            {
                TVItem branch = new TVItem(b, "", false);
                node.Items.Add(branch);
                AddBranch(branch, path == "" ? b : path + "." + b);
            }
            foreach (string id in OPCRead.opcRead.Browse(path, true))
                node.Items.Add(new TVItem(path == "" ? id : id.Substring(path.Length + 1), id, true) { ItemID = id });
        }

        private void OPCBrowse_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Hide();
                if (Owner != null) Owner.Focus();
            }
        }

        /// <summary>
        /// An item goes out in the five-field form "OPC,,&lt;item id&gt;,,", tag in the third field.
        /// Branches are not tags and are ignored.
        /// </summary>
        private void TvBrowse_MouseDoubleClick(object sender, EventArgs e)
        {
            TVItem Item = sender as TVItem;
            if (Item == null || !Item.isItem) return;
            ItemDoubleClick?.Invoke("OPC,," + Item.PLCTag + ",,");
        }

        /// <summary>
        /// Closing is cancelled because a closed WPF window cannot be shown again, and this single
        /// instance is reused.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
            if (Owner != null) Owner.Focus();
        }
    } // OPCBrowse
}
