using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using libplctag;

using PLCReadLib.Data;
using PLCReadLib.Drivers;

using WPFTools.Controls;
using WPFTools.Tools;

namespace PLCReadLib.Controls
{
	/// <summary>
	/// Browses the tags of a ControlLogix controller. The Browse button lists the top level; a
	/// double click opens a branch (program, structure, array) that has not been listed yet, or adds
	/// a tag.
	/// </summary>
	public partial class LogixBrowse : Window
	{
		/// <summary>
		/// Created once at type initialization. The constructor is private, so every caller shares
		/// this window, its tree and its Logix.
		/// </summary>
		private static readonly LogixBrowse instance = new LogixBrowse();
		public static LogixBrowse logixBrowse { get { return instance; } }

		public Logix Logix { get; set; }

		public delegate void ItemDoubleClickHandler(string Item);
		public event ItemDoubleClickHandler ItemDoubleClick;

		private LogixBrowse()
		{
			InitializeComponent();
			Logix = new Logix() { PlcType = PlcType.ControlLogix };
			// The favourite address Logix stored last time; none stored keeps the default.
			Logix.IPAddress = RegistryTools.GetFavIP("Logix");
			DataContext = Logix;
			KeyDown += LogixBrowse_KeyDown;
			tvBrowse.ItemDoubleClicked += TvBrowse_ItemDoubleClicked;
			// TopItem is kept by Logix across address changes, so the tree shows it once.
			tvBrowse.Init(Logix.TopItem);
		}

		private void btnBrowse_Click(object sender, RoutedEventArgs e)
		{
			Logix.Browse(Logix.TopItem);
		}

		/// <summary>
		/// AddTagString fields: "LGX", label, tag, controller IP, decimal type code.
		/// </summary>
		private void TvBrowse_ItemDoubleClicked(object sender, EventArgs e)
		{
			TVItem Item = sender as TVItem;
			if (Item == null) return;
			if (!Item.isItem) {
				// A branch is listed once; listing a program again would add its tags twice.
				if (Item.Items.Count == 0) Logix.Browse(Item);
				return;
			}
			ItemDoubleClick?.Invoke("LGX," + Item.Label + "," + Item.PLCTag + "," + Logix.IPAddress + "," + Item.DataType);
		}

		/// <summary>
		/// The format of a tag on the controller Logix points at. The tree is walked from the top,
		/// each branch on the way to the tag being listed if it is not yet; Unknown when the tag is
		/// not found or its type has no format.
		/// </summary>
		public enumFormat GetFormat(string tag)
		{
			TVItem item = Logix.TopItem;
			if (item.Items.Count == 0) Logix.Browse(item);
			while (item != null) {
				TVItem found = item.Items.FirstOrDefault(t => t.PLCTag == tag);
				if (found != null) return Format.GetFormat((ushort)found.DataType);
				item = item.Items.FirstOrDefault(t => !t.isItem && (tag.StartsWith(t.PLCTag + ".") || tag.StartsWith(t.PLCTag + "[")));
				if (item != null && item.Items.Count == 0) Logix.Browse(item);
			}
			return enumFormat.Unknown;
		}

		private void LogixBrowse_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape) {
				Hide();
				if (Owner != null) Owner.Focus();
			}
		}

		/// <summary>
		/// Closing is cancelled because a closed WPF window cannot be shown again, and this single
		/// instance is reused.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			e.Cancel = true;
			Hide();
			base.OnClosing(e);
			if (Owner != null) Owner.Focus();
		}
	}
}
