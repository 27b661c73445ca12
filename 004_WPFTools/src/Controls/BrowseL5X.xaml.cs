using System;
using System.Windows;
using System.Xml.Linq;
using Microsoft.Win32;

namespace WPFTools.Controls
{
    /// <summary>
    /// Shows the tags of an L5X controller export. A double click on a tag raises ItemDoubleClick
    /// with "L5X,label,tag,,": the tag in field 2, program tags as "Program:Name.Tag".
    /// </summary>
    public partial class BrowseL5X : Window
    {
        public delegate void ItemDoubleClickHandler(string Item);
        public event ItemDoubleClickHandler ItemDoubleClick;

        public BrowseL5X()
        {
            InitializeComponent();
            tvBrowse.ItemDoubleClicked += TvBrowse_ItemDoubleClicked;
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = "L5X files (*.L5X)|*.L5X|All files (*.*)|*.*" };
            if (ofd.ShowDialog(this) != true)
                return;
            try
            {
                tvBrowse.Init(L5XReader.Read(XDocument.Load(ofd.FileName)));
                tbFile.Text = System.IO.Path.GetFileName(ofd.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Browse L5X");
            }
        }

        private void TvBrowse_ItemDoubleClicked(object sender, EventArgs e)
        {
            TVItem Item = (TVItem)sender;
            // Branches (controller, scopes) are not tags.
            if (Item.isItem)
                ItemDoubleClick?.Invoke("L5X," + Item.Label + "," + Item.PLCTag + ",,");
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancel the closing of browse window and just hide it
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
            if (Owner != null) Owner.Focus();
        }
    }
}
