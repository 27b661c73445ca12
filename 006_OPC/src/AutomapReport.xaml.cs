using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace OPC
{
    /// <summary>
    /// Interaction logic for AutomapReport.xaml: the item ids of the connected OPC server. The
    /// program runs bwMap; when it completes the window lists what it found.
    /// </summary>
    public partial class AutomapReport : Window
    {
        /// <summary>
        /// Walks the connected server's item space. Its Result is the List&lt;string&gt; of item ids;
        /// when not connected it ends with an InvalidOperationException in Error.
        /// </summary>
        public BackgroundWorker bwMap { get; } = new BackgroundWorker();

        /// <summary>
        /// The item ids of the last completed walk; empty after a failed one.
        /// </summary>
        public List<string> Tags { get; private set; } = new List<string>();

        public AutomapReport()
        {
            InitializeComponent();
            // Subscribed before the program's handler, so Tags is set when that one runs.
            bwMap.DoWork += BwMap_DoWork;
            bwMap.RunWorkerCompleted += BwMap_RunWorkerCompleted;
        }

        private void BwMap_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!OPCRead.opcRead.Connected)
                throw new InvalidOperationException($"OPC Server '{OPCRead.opcRead.OPCServer}' is not connected");
            var tags = new List<string>();
            Walk("", tags);
            e.Result = tags;
        }

        /// <summary>
        /// Adds the item ids under path, then those of each branch, depth first.
        /// </summary>
        private static void Walk(string path, List<string> tags)
        {
            tags.AddRange(OPCRead.opcRead.Browse(path, true));
            foreach (string b in OPCRead.opcRead.Browse(path, false))
                Walk(path == "" ? b : path + "." + b, tags);
        }

        private void BwMap_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result throws when Error is set, so Error is read first.
            Tags = e.Error == null ? (List<string>)e.Result : new List<string>();
            lbTags.ItemsSource = Tags;
            tbStatus.Text = e.Error?.Message ?? $"{Tags.Count} items on '{OPCRead.opcRead.OPCServer}'";
        }

        /// <summary>
        /// Closing is cancelled because a closed WPF window cannot be shown again, and the program
        /// keeps this one instance.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
        }
    }
}
