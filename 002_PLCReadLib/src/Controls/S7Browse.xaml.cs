using System;
using System.Windows;
using System.Windows.Input;

using PLCReadLib.Data;
using PLCReadLib.Drivers;

namespace PLCReadLib.Controls
{
	/// <summary>
	/// S7 controllers keep no tag listing, so this window takes an address typed in, a label and
	/// a format, and hands them on as a tag to add.
	/// </summary>
	public partial class S7Browse : Window
	{
		private static readonly S7Browse instance = new S7Browse();
		public static S7Browse s7Browse { get { return instance; } }

		public S7Driver S7 { get; set; }

		public delegate void ItemDoubleClickHandler(string Item);
		public event ItemDoubleClickHandler ItemDoubleClick;

		/// <summary>
		/// The formats an S7 address is read in, and the type codes Format.GetFormat maps back to them.
		/// </summary>
		private static readonly enumFormat[] formats = { enumFormat.Bool, enumFormat.Int, enumFormat.Dint, enumFormat.Real };
		private static readonly ushort[] codes = { 0x00C1, 0x00C3, 0x00C4, 0x00CA };

		private S7Browse()
		{
			InitializeComponent();
			S7 = new S7Driver();
			DataContext = S7;
			cbS7CPU.ItemsSource = Enum.GetValues(typeof(S7.Net.CpuType));
			cbS7Format.ItemsSource = formats;
			cbS7Format.SelectedIndex = 1;
			KeyDown += S7Browse_KeyDown;
		}

		/// <summary>
		/// AddTagString fields: "S7", label (the address when none is given), address, controller
		/// IP, decimal type code.
		/// </summary>
		private void btnAdd_Click(object sender, RoutedEventArgs e)
		{
			string address = tbS7Address.Text.Trim();
			if (address == "" || cbS7Format.SelectedIndex < 0) return;
			string label = tbS7Label.Text.Trim() == "" ? address : tbS7Label.Text.Trim();
			ItemDoubleClick?.Invoke("S7," + label.Replace(",", " ") + "," + address + "," + S7.IPAddress + "," + codes[cbS7Format.SelectedIndex]);
		}

		private void S7Browse_KeyDown(object sender, KeyEventArgs e)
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
