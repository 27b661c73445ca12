using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace StripchartV.Controls
{
    /// <summary>
    /// Shows the log folder and the log files written since the setup was opened. MainWindow
    /// keeps one instance, so closing only hides it.
    /// </summary>
    public class LogSummary : Window
    {
        private readonly TextBlock tbFolder = new TextBlock { Margin = new Thickness(4) };
        private readonly ObservableCollection<string> Files = new ObservableCollection<string>();

        public LogSummary()
        {
            Title = "Log Files";
            Width = 500;
            Height = 300;
            ShowInTaskbar = false;
            DockPanel.SetDock(tbFolder, Dock.Top);
            Content = new DockPanel { Children = { tbFolder, new ListBox { ItemsSource = Files } } };
        }

        /// <summary>
        /// The folder the log files are written to.
        /// </summary>
        public string Folder
        {
            get { return tbFolder.Text; }
            set { tbFolder.Text = value; }
        }

        /// <summary>
        /// Lists a log file as it is saved.
        /// </summary>
        public void AddFile(string path)
        {
            Files.Add(path);
        }

        public void ClearFiles()
        {
            Files.Clear();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
