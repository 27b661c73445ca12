using System;
using System.Windows;
using System.Windows.Input;

using libplctag;

using PLCReadLib.Drivers;

using WPFTools.Controls;
using WPFTools.Tools;

namespace PLCReadLib.Controls
{
	/// <summary>
	/// Browses the tags of a Micro800 controller, the same way LogixBrowse does. A Micro800 is
	/// reached directly, so its Logix has no route path.
	/// </summary>
	public partial class Micro8xxBrowse : Window
	{
		private static readonly Micro8xxBrowse instance = new Micro8xxBrowse();
		public static Micro8xxBrowse micro8xxBrowse { get { return instance; } }

		public Logix Micro8xx { get; set; }

		public delegate void ItemDoubleClickHandler(string Item);
		public event ItemDoubleClickHandler ItemDoubleClick;

		private Micro8xxBrowse()
		{
			InitializeComponent();
			Micro8xx = new Logix() { PlcType = PlcType.Micro800, RoutePath = null };
			Micro8xx.IPAddress = RegistryTools.GetFavIP("Micro8xx");
			DataContext = Micro8xx;
			KeyDown += Micro8xxBrowse_KeyDown;
			tvBrowse.ItemDoubleClicked += TvBrowse_ItemDoubleClicked;
			tvBrowse.Init(Micro8xx.TopItem);
		}

		private void btnBrowse_Click(object sender, RoutedEventArgs e)
		{
			Micro8xx.Browse(Micro8xx.TopItem);
		}

		/// <summary>
		/// AddTagString fields: "M8X", label, tag, controller IP, decimal type code.
		/// </summary>
		private void TvBrowse_ItemDoubleClicked(object sender, EventArgs e)
		{
			TVItem Item = sender as TVItem;
			if (Item == null) return;
			if (!Item.isItem) {
				if (Item.Items.Count == 0) Micro8xx.Browse(Item);
				return;
			}
			ItemDoubleClick?.Invoke("M8X," + Item.Label + "," + Item.PLCTag + "," + Micro8xx.IPAddress + "," + Item.DataType);
		}

		private void Micro8xxBrowse_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape) {
				Hide();
				if (Owner != null) Owner.Focus();
			}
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
