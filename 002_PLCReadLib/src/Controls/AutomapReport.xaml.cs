using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

using libplctag;
using libplctag.DataTypes;

using PLCReadLib.Data;
using PLCReadLib.Drivers;

namespace PLCReadLib.Controls
{
	/// <summary>
	/// Maps the tags of the controller LogixBrowse points at. bwMap lists the controller scope and
	/// every program, and keeps each tag that is not an array or structure and has a format. When
	/// it completes, Tags (also the worker's Result) holds one AddTagString per tag, in the fields of
	/// LogixBrowse.ItemDoubleClick, and the window shows them.
	/// </summary>
	public partial class AutomapReport : Window
	{
		public BackgroundWorker bwMap = new BackgroundWorker();

		public List<string> Tags { get; private set; } = new List<string>();

		/// <summary>
		/// Taken on the UI thread here, since the worker must not create the browse window.
		/// </summary>
		private readonly Logix Logix;

		public AutomapReport()
		{
			InitializeComponent();
			Logix = LogixBrowse.logixBrowse.Logix;
			bwMap.DoWork += BwMap_DoWork;
			bwMap.RunWorkerCompleted += BwMap_RunWorkerCompleted;
		}

		private void BwMap_DoWork(object sender, DoWorkEventArgs e)
		{
			List<string> tags = new List<string>();
			foreach (TagInfo tag in List("@tags")) {
				if (tag.Name.StartsWith("Program:")) {
					foreach (TagInfo progTag in List(tag.Name + ".@tags")) {
						Add(tags, progTag.Name, tag.Name + "." + progTag.Name, progTag);
					}
				} else {
					Add(tags, tag.Name, tag.Name, tag);
				}
			}
			e.Result = tags;
		}

		private TagInfo[] List(string name)
		{
			Tag<TagInfoPlcMapper, TagInfo[]> listing = new Tag<TagInfoPlcMapper, TagInfo[]>() {
				Gateway = Logix.IPAddress,
				Path = Logix.RoutePath,
				PlcType = Logix.PlcType,
				Protocol = Protocol.ab_eip,
				Name = name,
				Timeout = TimeSpan.FromSeconds(10),
			};
			listing.Read();
			return listing.Value;
		}

		private void Add(List<string> tags, string label, string name, TagInfo tag)
		{
			if (tag.Dimensions[0] == 0 && Format.GetFormat(tag.Type) != enumFormat.Unknown) {
				tags.Add("LGX," + label + "," + name + "," + Logix.IPAddress + "," + tag.Type);
			}
		}

		/// <summary>
		/// Attached first, so Tags is set before the program's own completion handler runs.
		/// </summary>
		private void BwMap_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null) {
				Tags = new List<string>();
				tbResult.Text = "Automap of " + Logix.IPAddress + " failed: " + e.Error.Message;
			} else {
				Tags = (List<string>)e.Result;
				tbResult.Text = Tags.Count + " tags mapped from " + Logix.IPAddress;
			}
			lbTags.ItemsSource = Tags.Select(t => t.Split(',')[2]).ToList();
			Show();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// The program keeps this one report, so closing hides it.
			e.Cancel = true;
			Hide();
			base.OnClosing(e);
			if (Owner != null) Owner.Focus();
		}
	}
}
